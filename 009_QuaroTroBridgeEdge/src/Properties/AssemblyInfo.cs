using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("QuaroTro.Bridge.Edge.Tests")]
