/*
 * Enumerates upload phases; only Completed and Failed name an outcome.
 */
namespace MIVEMEX.Core.Files;

public enum FSUploadPhase { Reading, Saving, Completed, Failed }
