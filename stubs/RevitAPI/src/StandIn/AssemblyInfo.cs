// Part of the Revit API stand-in, with no counterpart in Revit: the tests build model content for their cases
// with the stand-in's internal element constructors.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("IxviVex.Tests")]
