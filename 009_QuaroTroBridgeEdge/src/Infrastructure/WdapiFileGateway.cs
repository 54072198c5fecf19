using System.IO;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>File operations of the WDAPI driver self-heal, behind an interface for tests.</summary>
internal interface IWdapiFileGateway
{
    string System32Path(string fileName);

    bool FileExists(string path);

    long FileLength(string path);

    void Copy(string source, string destination, bool overwrite);
}
