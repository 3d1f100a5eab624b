/* Stand-in for the program's native simulation engine CMModelingCalculation.dll, which is not in
   the repository: the cdecl entry points that CMModelingCalculationWrapper imports, and no
   engine (energy, relaxation, vibrations, phonons). Every entry point reports "not available"
   in the form its callers check: CreateSimulationData returns NULL, so VMSimulationEngine
   takes its own failed-start path (RunSessionWithFixedAtomsOrSites returns false, the other
   calculations return null or nothing) and no later engine call is reached. Nothing is
   allocated that a caller frees, apart from the matrices of Create/DestroySquareMatrix and
   Create/DestroyArbitraryMatrix, which this library allocates and frees itself.
   Built as a Windows x64 DLL by NativeStandIns.targets. */

#include <stdlib.h>

#define CM_EXPORT __declspec(dllexport)

/* Status of the int-returning engine calls: nonzero, the engine did not run. */
#define kEngineNotAvailable (-1)

/* Row-major 3x3 matrix passed by value, as CMModelingCalculationWrapper.CMMatrixRec. */
typedef struct
{
    double m11, m12, m13;
    double m21, m22, m23;
    double m31, m32, m33;
} CMMatrixRec;

typedef void (__cdecl *NewMessageFunction)(void *context, const char *message);

/* Sessions: none is ever created. The structures passed in are left untouched. */

CM_EXPORT void *__cdecl CreateSimulationData(void *cellToRelax, void *sitesToRelax, int numSitesToRelax,
    void *symmetryOperators, int numSymmetryOperators, double *originShift, int numAtomsInCell,
    void *atomsToRelax, int numAtomsToRelax, void *moleculesToRelax, int numMoleculesToRelax, int isSlab,
    CMMatrixRec oriMat, float monteCarloMinRatio, float monteCarloMaxRatio, float leastSquaresGradientConvergence,
    float leastSquaresDisplacementConvergence, float monteCarloMinAcceptanceRatio, float monteCarloMaxAcceptanceRatio,
    NewMessageFunction functionCallback, void *context)
{
    return NULL;
}

CM_EXPORT void *__cdecl CreatePrimitiveSessionDataFromConvCell(void *sessionData) { return NULL; }
CM_EXPORT void __cdecl DisposeSimulationData(void *sessionPtr) { }
CM_EXPORT void __cdecl CleanStatus(void *sessionPtr) { }

/* Potential tables: none is loaded (FALSE, a four-byte BOOL as the default bool marshalling). */

CM_EXPORT int __cdecl LoadAtomTypes(const char **lines, int numLines) { return 0; }
CM_EXPORT int __cdecl LoadPairPotentials(const char **lines, int numLines) { return 0; }
CM_EXPORT int __cdecl LoadThreeBodyPotentials(const char **lines, int numLines) { return 0; }
CM_EXPORT int __cdecl LoadDihedralPotentials(const char **lines, int numLines) { return 0; }
CM_EXPORT int __cdecl LoadInverPotentials(const char **lines, int numLines) { return 0; }
CM_EXPORT int __cdecl LoadIonicCharges(const char **lines, int numLines) { return 0; }
CM_EXPORT int __cdecl LoadTersoffPotentials(const char **lines, int numLines) { return 0; }
CM_EXPORT int __cdecl LoadTersoffBondOrders(const char **lines, int numLines) { return 0; }
CM_EXPORT int __cdecl LoadElementSourceNumbers(const char **lines, int numLines) { return 0; }
CM_EXPORT int __cdecl LoadSources(const char **lines, int numLines) { return 0; }

/* The atom record keeps the values the caller put in it. */
CM_EXPORT void __cdecl AssignElementDataForOneAtom(void *atomPtr) { }

/* Energy and relaxation: nothing runs. */

CM_EXPORT int __cdecl CrystalEnergySetupAndCalculation(void *sessionData) { return kEngineNotAvailable; }
CM_EXPORT int __cdecl PrintCrystalEnergySetup(void *sessionData) { return kEngineNotAvailable; }
CM_EXPORT int __cdecl RelaxCrystalMonteCarlo(void *sessionData) { return kEngineNotAvailable; }
CM_EXPORT void __cdecl RelaxCrystalLeastSquares(void *sessionPtr) { }
CM_EXPORT int __cdecl MoleculeEnergySetupAndCalculation(void *sessionData) { return kEngineNotAvailable; }
CM_EXPORT int __cdecl RelaxMoleculeMonteCarlo(void *sessionData) { return kEngineNotAvailable; }
CM_EXPORT int __cdecl RelaxMoleculeLeastSquares(void *sessionData) { return kEngineNotAvailable; }
CM_EXPORT int __cdecl SimulateCrystalMonteCarlo(void *sessionData, double temperatureInKelvin, double pressureInBars) { return kEngineNotAvailable; }
CM_EXPORT void __cdecl CrystalEnergy(void *sessionData) { }
CM_EXPORT void __cdecl UpdatePotentialRecordsForFullCell(void *sessionData) { }
CM_EXPORT void __cdecl ExternalControlSetup(void *sessionData) { }
CM_EXPORT void __cdecl MolecularCrystalPotentialSetup(void *sessionData, int sourceNumber) { }
CM_EXPORT void __cdecl AssignAtomKeysForMolecularCrystal(void *sessionData) { }
CM_EXPORT void __cdecl FindPairsForSiteInCrystal(void *sessionData, int sourceNumber) { }

/* Properties: the output matrices and arrays keep what the caller put in them. */

CM_EXPORT void __cdecl CalculateElasticConstants(void *sessionData, double **elasticConstants) { }
CM_EXPORT void __cdecl CalculatePropertiesFromElasticConstants(void *sessionData, double **elasticConstants,
    double *bulkModulus, double *shearModulus, double *YoungsModuli, double **PoissonRatio, double *sWave, double *pWave) { }
CM_EXPORT void __cdecl CalculateDielectricConstants(void *sessionData, double **dielectricConstants) { }
CM_EXPORT void __cdecl GetCellVectors(double a, double b, double c, double alpha, double beta, double gamma, CMMatrixRec *cellVectors) { }

/* No transformation is known: a zero matrix. */
CM_EXPORT CMMatrixRec __cdecl ConventionalToPrimitiveTransMatrix(char latticeType)
{
    CMMatrixRec none = { 0 };
    return none;
}

/* Vibrations and phonons: no results (NULL where a result block would be returned). */

CM_EXPORT void *__cdecl CalculateVibrations(void *sessionData) { return NULL; }
CM_EXPORT void __cdecl DisposeVibrationalFrequencies(void *vibrations, int numVibrations) { }
CM_EXPORT void __cdecl CreateListOfAtomPositionsInHessianMatrix(void *sessionData, int *movingAtoms) { }
CM_EXPORT void __cdecl CalculatePhonons(void *sessionData, int *movingAtoms, double *kPoint, double *frequencies,
    double **eigenvectorsReal, double **eigenvectorsImag) { }
CM_EXPORT void *__cdecl CreateDispersionCurves(void *sessionData, int numDispersionCurves, int numPointsPerDispersionCurve) { return NULL; }
CM_EXPORT void __cdecl DisposeDispersionCurves(void *dispersionCurves, int numDispersionCurves, int numPointsPerDispersionCurve) { }
CM_EXPORT void __cdecl SortDispersionCurves(void *dispersionCurves, int numDispersionCurves, int numPointsPerDispersionCurve) { }
CM_EXPORT void __cdecl CopyPhonons(void *dispersionCurves, long long numDispersionCurves, long long numAtomsInCellP, long long iPoint,
    double *point, double *frequencies, double **eigenvectorsReal, double **eigenvectorsImag) { }
CM_EXPORT void __cdecl ConvertEigenvectors(void *dispersionCurves, long long numDispersionCurves, long long numPointsPerCurve,
    long long numAtomsInCellP, CMMatrixRec invCellVectors, int invert) { }
CM_EXPORT void __cdecl CopyFromPrimitive(void *dispersionCurves, void *dispersionCurvesNew, void *sessionData, void *sessionDataPrimv,
    long long numDispersionCurves, long long numPointsPerCurve, long long numAtomsInCellP, CMMatrixRec cellVectors) { }

/* Matrices: numRows row pointers, each to numCols zeroed doubles, the shape that
   CMModelingCalculationWrapper.PointerToMatrix reads. Freed here by the matching Destroy. */

CM_EXPORT double **__cdecl CreateArbitraryMatrix(int numRows, int numCols)
{
    double **m = calloc(numRows > 0 ? numRows : 1, sizeof(double *));
    for (int i = 0; m != NULL && i < numRows; i++)
        m[i] = calloc(numCols > 0 ? numCols : 1, sizeof(double));
    return m;
}

CM_EXPORT void __cdecl DestroyArbitraryMatrix(double **m, int numRows, int numCols)
{
    for (int i = 0; m != NULL && i < numRows; i++)
        free(m[i]);
    free(m);
}

CM_EXPORT double **__cdecl CreateSquareMatrix(int n) { return CreateArbitraryMatrix(n, n); }
CM_EXPORT void __cdecl DestroySquareMatrix(double **m, int n) { DestroyArbitraryMatrix(m, n, n); }
