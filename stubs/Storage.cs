// Stands in for XNA 4's Microsoft.Xna.Framework.Storage: one always-connected device whose containers are folders under LocalApplicationData/DarkQuest.
using System;
using System.IO;
using System.Threading;
using Microsoft.Xna.Framework;

namespace Microsoft.Xna.Framework.Storage
{
    internal class CompletedResult : IAsyncResult
    {
        internal object Value;

        public object AsyncState { get; private set; }
        public WaitHandle AsyncWaitHandle { get; private set; }
        public bool CompletedSynchronously { get { return true; } }
        public bool IsCompleted { get { return true; } }

        internal static IAsyncResult Complete(object value, AsyncCallback callback, object state)
        {
            CompletedResult result = new CompletedResult();
            result.Value = value;
            result.AsyncState = state;
            result.AsyncWaitHandle = new ManualResetEvent(true);
            if (callback != null)
                callback(result);
            return result;
        }
    }

    public sealed class StorageDevice
    {
        private static readonly StorageDevice Device = new StorageDevice();

        /// <summary>
        /// Fixed true here, while in XNA it turns false when the device is removed.
        /// </summary>
        public bool IsConnected { get { return true; } }

        /// <summary>
        /// Finishes at once and calls the callback before returning, unlike XNA, which may show a
        /// device selector and finish later.
        /// </summary>
        public static IAsyncResult BeginShowSelector(PlayerIndex player, AsyncCallback callback, object state)
        {
            return CompletedResult.Complete(Device, callback, state);
        }

        public static StorageDevice EndShowSelector(IAsyncResult result)
        {
            return (StorageDevice)((CompletedResult)result).Value;
        }

        public IAsyncResult BeginOpenContainer(string displayName, AsyncCallback callback, object state)
        {
            return CompletedResult.Complete(new StorageContainer(displayName), callback, state);
        }

        public StorageContainer EndOpenContainer(IAsyncResult result)
        {
            return (StorageContainer)((CompletedResult)result).Value;
        }
    }

    public sealed class StorageContainer : IDisposable
    {
        private readonly string Folder;

        public bool IsDisposed { get; private set; }

        internal StorageContainer(string name)
        {
            Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "DarkQuest", name);
            Directory.CreateDirectory(Folder);
        }

        public bool FileExists(string file)
        {
            return File.Exists(Path.Combine(Folder, file));
        }

        public Stream OpenFile(string file, FileMode mode)
        {
            return File.Open(Path.Combine(Folder, file), mode);
        }

        public Stream CreateFile(string file)
        {
            return File.Create(Path.Combine(Folder, file));
        }

        public void DeleteFile(string file)
        {
            File.Delete(Path.Combine(Folder, file));
        }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }
}
