/*
 * Declares the ErrorAction and StepMode enumerations, with four values each.
 */
namespace SqlInterp;

public enum ErrorAction { AsSqlServer, Retry, Skip, Rewind }
public enum StepMode { Run, Into, Over, Out }
