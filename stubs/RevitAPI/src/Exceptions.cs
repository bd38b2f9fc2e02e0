// Part of the Revit API stand-in (RevitAPI.dll): Autodesk.Revit.Exceptions, with Revit's hierarchy.
namespace Autodesk.Revit.Exceptions;

public class ApplicationException : System.ApplicationException
{
    public ApplicationException() { }
    public ApplicationException(string message) : base(message) { }
    public ApplicationException(string message, Exception innerException) : base(message, innerException) { }
}

public class ArgumentException : ApplicationException
{
    public ArgumentException() { }
    public ArgumentException(string message) : base(message) { }
    public ArgumentException(string message, string paramName) : base(message) { ParamName = paramName; }
    public string? ParamName { get; }
}

public class ArgumentNullException : ArgumentException
{
    public ArgumentNullException(string paramName) : base("The input argument \"" + paramName + "\" of function is null.", paramName) { }
}

public class ArgumentOutOfRangeException : ArgumentException
{
    public ArgumentOutOfRangeException(string paramName) : base("The input argument \"" + paramName + "\" is out of range.", paramName) { }
}

public class ArgumentsInconsistentException : ArgumentException
{
    public ArgumentsInconsistentException(string message) : base(message) { }
}

public class InvalidOperationException : ApplicationException
{
    public InvalidOperationException() { }
    public InvalidOperationException(string message) : base(message) { }
}

public class ModificationForbiddenException : InvalidOperationException
{
    public ModificationForbiddenException(string message) : base(message) { }
}

public class ModificationOutsideTransactionException : ModificationForbiddenException
{
    public ModificationOutsideTransactionException() : base("Attempt to modify the model outside of transaction.") { }
}
