using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("mDLCheck.Tests")]
