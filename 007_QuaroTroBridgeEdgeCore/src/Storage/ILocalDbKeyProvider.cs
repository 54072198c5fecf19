using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace QuaroTro.Bridge.Edge.Core.Storage;

public interface ILocalDbKeyProvider
{
    string GetPragmaKeyArgument();
}
