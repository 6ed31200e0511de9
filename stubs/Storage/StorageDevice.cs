// Stand-in for Microsoft.Xna.Framework.Storage (XNA 4.0's storage devices, not in MonoGame):
// there is one local device, picked at once; a container is a folder named after its display
// name under the user's data folder, and its files are real files.

#region Using Statements
using System;
using System.IO;
using System.Threading;
#endregion

namespace Microsoft.Xna.Framework.Storage
{
    public sealed class StorageDevice
    {
        static readonly StorageDevice LocalDevice = new StorageDevice();

        public bool IsConnected
        {
            // Always true in this stub, whereas XNA's IsConnected reports whether the storage
            // device is still attached.
            get { return true; }
        }

        public static IAsyncResult BeginShowSelector(AsyncCallback Callback, object State)
        {
            return StorageResult.Complete(LocalDevice, Callback, State);
        }

        public static StorageDevice EndShowSelector(IAsyncResult Result)
        {
            return (StorageDevice)((StorageResult)Result).Value;
        }

        public IAsyncResult BeginOpenContainer(string DisplayName, AsyncCallback Callback, object State)
        {
            return StorageResult.Complete(new StorageContainer(DisplayName), Callback, State);
        }

        public StorageContainer EndOpenContainer(IAsyncResult Result)
        {
            return (StorageContainer)((StorageResult)Result).Value;
        }
    }

    public sealed class StorageContainer : IDisposable
    {
        readonly string Folder;

        internal StorageContainer(string DisplayName)
        {
            Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create), DisplayName);
            Directory.CreateDirectory(Folder);
        }

        public bool FileExists(string FileName)
        {
            return File.Exists(Path.Combine(Folder, FileName));
        }

        public Stream OpenFile(string FileName, FileMode Mode, FileAccess Access)
        {
            return new FileStream(Path.Combine(Folder, FileName), Mode, Access);
        }

        public void Dispose()
        {
        }
    }

    // An operation that completed as it began
    sealed class StorageResult : IAsyncResult
    {
        public object Value;

        public object AsyncState { get; private set; }
        public WaitHandle AsyncWaitHandle { get; private set; }
        public bool CompletedSynchronously { get { return true; } }
        public bool IsCompleted { get { return true; } }

        public static StorageResult Complete(object Value, AsyncCallback Callback, object State)
        {
            StorageResult Result = new StorageResult() { Value = Value, AsyncState = State, AsyncWaitHandle = new ManualResetEvent(true) };
            // The callback runs here, before any Begin method returns, so callers get their result
            // at once; XNA's selector can instead finish later, after its user interface closes.
            if (Callback != null)
                Callback(Result);
            return Result;
        }
    }
}
