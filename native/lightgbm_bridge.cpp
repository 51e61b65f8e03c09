// lightgbm_bridge: the native side of NativeLightGbmEngine.NativeMethods, over LightGBM's C API
// (lib_lightgbm.so from the LightGBM NuGet package). The structs mirror the C# ones field by field.
#include <cstdint>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <vector>

extern "C" {
typedef void* DatasetHandle;
typedef void* BoosterHandle;

// The parts of LightGBM's c_api.h that the bridge calls.
const char* LGBM_GetLastError();
int LGBM_RegisterLogCallback(void (*callback)(const char*));
int LGBM_DatasetCreateFromMat(const void* data, int data_type, int32_t nrow, int32_t ncol, int is_row_major,
                              const char* parameters, const DatasetHandle reference, DatasetHandle* out);
int LGBM_DatasetSetField(DatasetHandle handle, const char* field_name, const void* field_data, int num_element, int type);
int LGBM_DatasetFree(DatasetHandle handle);
int LGBM_BoosterCreate(const DatasetHandle train_data, const char* parameters, BoosterHandle* out);
int LGBM_BoosterCreateFromModelfile(const char* filename, int* out_num_iterations, BoosterHandle* out);
int LGBM_BoosterFree(BoosterHandle handle);
int LGBM_BoosterUpdateOneIter(BoosterHandle handle, int* is_finished);
int LGBM_BoosterGetNumClasses(BoosterHandle handle, int* out_len);
int LGBM_BoosterSaveModel(BoosterHandle handle, int start_iteration, int num_iteration, int feature_importance_type,
                          const char* filename);
int LGBM_BoosterCalcNumPredict(BoosterHandle handle, int num_row, int predict_type, int start_iteration,
                               int num_iteration, int64_t* out_len);
int LGBM_BoosterPredictForMat(BoosterHandle handle, const void* data, int data_type, int32_t nrow, int32_t ncol,
                              int is_row_major, int predict_type, int start_iteration, int num_iteration,
                              const char* parameter, int64_t* out_len, double* out_result);
}

namespace {
const int DTYPE_FLOAT32 = 0;
const int DTYPE_FLOAT64 = 1;
const int DTYPE_INT32 = 2;
const int PREDICT_RAW_SCORE = 1;
const int IMPORTANCE_GAIN = 1;

struct TrainConfig {
    const double* Features;
    int64_t RowCount;
    int64_t ColumnCount;
    const double* Labels;
    const int32_t* GroupCounts;
    int32_t GroupCountLength;
    int32_t NumIterations;
    const char* Parameters;
    const char* ModelOutputPath;
    int32_t NumberOfThreads;
    int32_t IsRowMajor;
};

struct TrainResult {
    double* Predictions;
    int64_t PredictionLength;
    int32_t NumClasses;
    int32_t BestIteration;
};

struct PredictConfig {
    const double* Features;
    int64_t RowCount;
    int64_t ColumnCount;
    const char* ModelPath;
    int32_t NumberOfThreads;
    int32_t NumIteration;
    int32_t IsRowMajor;
};

struct PredictResult {
    double* Predictions;
    int64_t PredictionLength;
    int32_t NumClasses;
};

// Standard output carries the MCP protocol, so LightGBM's log lines go to standard error.
void LogToStandardError(const char* message) { std::fputs(message, stderr); }

char* CopyMessage(const char* message) {
    size_t length = std::strlen(message);
    char* copy = static_cast<char*>(std::malloc(length + 1));
    if (copy != nullptr) {
        std::memcpy(copy, message, length + 1);
    }
    return copy;
}

// Raw scores of every row, in a buffer the caller releases with lgbm_free.
int PredictRaw(BoosterHandle booster, const double* features, int64_t rows, int64_t columns, int isRowMajor,
               int numIteration, const char* parameters, double** predictions, int64_t* length) {
    int64_t capacity = 0;
    int status = LGBM_BoosterCalcNumPredict(booster, static_cast<int>(rows), PREDICT_RAW_SCORE, 0, numIteration,
                                            &capacity);
    if (status != 0) {
        return status;
    }
    *predictions = static_cast<double*>(std::malloc(sizeof(double) * (capacity > 0 ? capacity : 1)));
    status = LGBM_BoosterPredictForMat(booster, features, DTYPE_FLOAT64, static_cast<int32_t>(rows),
                                       static_cast<int32_t>(columns), isRowMajor, PREDICT_RAW_SCORE, 0, numIteration,
                                       parameters, length, *predictions);
    if (status != 0) {
        std::free(*predictions);
        *predictions = nullptr;
    }
    return status;
}
}  // namespace

extern "C" {

uint32_t lgbm_abi_stamp() {
    return static_cast<uint32_t>((sizeof(TrainConfig) << 24) | (sizeof(TrainResult) << 16) |
                                 (sizeof(PredictConfig) << 8) | sizeof(PredictResult));
}

const char* lgbm_build_info() { return "lightgbm_bridge, g++ " __VERSION__; }

int lgbm_train(const TrainConfig* config, TrainResult* result, char** error) {
    *result = TrainResult{};
    *error = nullptr;
    LGBM_RegisterLogCallback(LogToStandardError);

    DatasetHandle dataset = nullptr;
    BoosterHandle booster = nullptr;
    int status = LGBM_DatasetCreateFromMat(config->Features, DTYPE_FLOAT64, static_cast<int32_t>(config->RowCount),
                                           static_cast<int32_t>(config->ColumnCount), config->IsRowMajor,
                                           config->Parameters, nullptr, &dataset);

    // LightGBM takes labels as 32-bit floats.
    std::vector<float> labels(config->Labels, config->Labels + config->RowCount);
    if (status == 0) {
        status = LGBM_DatasetSetField(dataset, "label", labels.data(), static_cast<int>(labels.size()), DTYPE_FLOAT32);
    }
    if (status == 0 && config->GroupCounts != nullptr && config->GroupCountLength > 0) {
        status = LGBM_DatasetSetField(dataset, "group", config->GroupCounts, config->GroupCountLength, DTYPE_INT32);
    }
    if (status == 0) {
        status = LGBM_BoosterCreate(dataset, config->Parameters, &booster);
    }
    for (int iteration = 0; status == 0 && iteration < config->NumIterations; iteration++) {
        int finished = 0;
        status = LGBM_BoosterUpdateOneIter(booster, &finished);
        if (finished) {
            break;
        }
    }
    if (status == 0) {
        status = LGBM_BoosterSaveModel(booster, 0, -1, IMPORTANCE_GAIN, config->ModelOutputPath);
    }
    if (status == 0) {
        status = LGBM_BoosterGetNumClasses(booster, &result->NumClasses);
    }
    if (status == 0) {
        status = PredictRaw(booster, config->Features, config->RowCount, config->ColumnCount, config->IsRowMajor, -1,
                            "", &result->Predictions, &result->PredictionLength);
    }
    // Without validation data there is no best iteration to report.
    result->BestIteration = 0;

    if (status != 0) {
        *error = CopyMessage(LGBM_GetLastError());
    }
    if (booster != nullptr) {
        LGBM_BoosterFree(booster);
    }
    if (dataset != nullptr) {
        LGBM_DatasetFree(dataset);
    }
    return status;
}

int lgbm_predict(const PredictConfig* config, PredictResult* result, char** error) {
    *result = PredictResult{};
    *error = nullptr;
    LGBM_RegisterLogCallback(LogToStandardError);

    BoosterHandle booster = nullptr;
    int iterations = 0;
    int status = LGBM_BoosterCreateFromModelfile(config->ModelPath, &iterations, &booster);
    if (status == 0) {
        status = LGBM_BoosterGetNumClasses(booster, &result->NumClasses);
    }
    if (status == 0) {
        char parameters[64];
        std::snprintf(parameters, sizeof(parameters), "num_threads=%d", config->NumberOfThreads);
        status = PredictRaw(booster, config->Features, config->RowCount, config->ColumnCount, config->IsRowMajor,
                            config->NumIteration > 0 ? config->NumIteration : -1, parameters, &result->Predictions,
                            &result->PredictionLength);
    }

    if (status != 0) {
        *error = CopyMessage(LGBM_GetLastError());
    }
    if (booster != nullptr) {
        LGBM_BoosterFree(booster);
    }
    return status;
}

void lgbm_free(void* pointer) { std::free(pointer); }
}
