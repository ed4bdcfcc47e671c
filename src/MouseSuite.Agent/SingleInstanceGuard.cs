/*
 * Lets one process own a lock file by holding it open unshared; the constructor records success in
 * IsOwner, and Dispose releases the stream and deletes the file only for the owner.
 */
using System;
using System.IO;
using MouseSuite.Core.Settings;

namespace MouseSuite.Agent;

public sealed class SingleInstanceGuard : IDisposable
{
    private const string LockFileName = "agent.instance.lock";
    private readonly string _lockFilePath;
    private FileStream? _lockStream;

    public SingleInstanceGuard()
    {
        _lockFilePath = MouseSuiteAppDataPaths.GetDataFilePath(LockFileName);
        Directory.CreateDirectory(Path.GetDirectoryName(_lockFilePath)!);
        try
        {
            // A second open while this stream lives throws IOException, which marks that caller as
            // not owner.
            _lockStream = new FileStream(_lockFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            IsOwner = true;
        }
        catch (IOException)
        {
            IsOwner = false;
        }
    }

    public bool IsOwner { get; }

    public void Dispose()
    {
        _lockStream?.Dispose();
        _lockStream = null;
        if (IsOwner)
        {
            try
            {
                File.Delete(_lockFilePath);
            }
            catch
            {
            }
        }
    }
}
