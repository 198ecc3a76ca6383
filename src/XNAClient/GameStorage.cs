/*
 * Wraps XNA storage for one container named "Darkquest", used to save and load game settings and
 * checkpoints. Choosing a device runs as a state machine advanced by Update each frame after
 * SelectStorage, and Update can also perform one extended load or save before closing the
 * container again. The immediate methods and file helpers instead reopen the container on demand
 * by blocking on the async open, reuse it until CloseStorage, and swallow errors by returning
 * null, false or defaults. Checkpoint saves are also kept as byte arrays in memory, which
 * ImmediateLoad falls back to when storage access throws.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.GamerServices;
using System.IO;

namespace XNAClient
{
	#region GameStorage

    public class GameStorage
    {
        /// <summary>
        /// States of the frame-driven machine in Update; None means idle, and ExtendedState means
        /// the container is open and ExtendedState below chooses the operation.
        /// </summary>
        public enum BaseStorageStateId
        {
            None,
            ReadyToSelectStorageDevice,
            SelectingStorageDevice,
            ReadyToOpenStorageContainer,
            OpeningStorageContainer,
            ExtendedState
        }

        /// <summary>
        /// Chooses the operation Update performs once the machine reaches ExtendedState; None there
        /// just closes the container.
        /// </summary>
        public enum ExtendedStorageStateId
        {
            None,
            SavingSettings,
            LoadingSettings,
            SavingCheckpoint,
            LoadingCheckpoint,
        }

        /// <summary>
        /// Chooses whether the immediate methods serialize the global settings or the checkpoint
        /// object passed in.
        /// </summary>
        public enum FileType
        {
            Settings,
            Checkpoint,
        }

        /// <summary>
        /// Set from the device selector in Update; while it is null every method that must open the
        /// container throws inside its own try and falls into its failure result.
        /// </summary>
        public StorageDevice storageDevice;
        public BaseStorageStateId BaseState;
        public ExtendedStorageStateId ExtendedState;
        /// <summary>
        /// Shared by the select and open steps of Update, which poll IsCompleted on it each frame.
        /// </summary>
        public IAsyncResult asyncResult;
        public StorageContainer storageContainer;
        /// <summary>
        /// Set only once a device has been chosen; nothing here sets it back to false.
        /// </summary>
        public bool StorageSelected;

        /// <summary>
        /// Last serialized non-village checkpoint; MemoryVillage holds the last one whose file name
        /// ends in "_village".
        /// </summary>
        private byte[] MemorySave;
        private byte[] MemoryVillage;

        /// <summary>
        /// Only arms the machine; the selector appears on a later Update once the guide is not
        /// visible.
        /// </summary>
        public void SelectStorage()
        {
            BaseState = BaseStorageStateId.ReadyToSelectStorageDevice;
		}

        /// <summary>
        /// Settings always end up loaded or reset to defaults and return true. A missing checkpoint
        /// file returns true with the checkpoint untouched; if storage throws, the in-memory copy
        /// is loaded instead, and false is returned only when no copy exists.
        /// </summary>
        public bool ImmediateLoad(FileType fileType, string fileName, DarkQuestSilverlight.CheckpointData checkPoint)
        {
            IAsyncResult result;
            Stream stream;
            try
            {
                // Opens the container synchronously by waiting on the async handle, so this call
                // can block the calling thread until storage responds.
                if (storageContainer == null || storageContainer.IsDisposed)
                {
                    result = this.storageDevice.BeginOpenContainer("Darkquest", null, null);
                    result.AsyncWaitHandle.WaitOne();
                    this.storageContainer = this.storageDevice.EndOpenContainer(result);
                    result.AsyncWaitHandle.Close();
                }

				if (fileType == FileType.Settings)
				{
					if (storageContainer.FileExists(fileName))
					{
						using (Stream stream2 = storageContainer.OpenFile(fileName, FileMode.Open))
						{
							DarkQuestSilverlight.AppData.Settings.LoadFromDisk(stream2);
						}
					}
					else
					{
						// A missing settings file counts as success with fresh default settings.
						DarkQuestSilverlight.AppData.Settings = new DarkQuestSilverlight.GameSettings();
					}
					return true;
				}
				else if (fileType == FileType.Checkpoint)
				{
		            if (storageContainer.FileExists(fileName))
		            {
                        stream = storageContainer.OpenFile(fileName, FileMode.Open);
                        try
                        {
                            checkPoint.LoadFromDisk(stream);
                        }
                        finally
                        {
                            if (stream != null)
                            {
                                stream.Dispose();
                            }
                        }
		            }
                	return true;
                }
            }
            catch (Exception)
            {
                // Any storage failure on settings is treated like a missing file: defaults and
                // success.
                if (fileType == FileType.Settings)
                {
                    DarkQuestSilverlight.AppData.Settings = new DarkQuestSilverlight.GameSettings();
					return true;
				}
				else if (fileType == FileType.Checkpoint)
				{
					// A "_village" name uses MemoryVillage only when it is set; otherwise it falls
					// to the next branch, so a village load can be filled from MemorySave.
					if (MemoryVillage != null && fileName.EndsWith("_village"))
					{
                        using (MemoryStream memoryStream = new MemoryStream(MemoryVillage))
                        {
							checkPoint.LoadFromDisk(memoryStream);
						}
					}
					else if (MemorySave != null)
					{
                        using (MemoryStream memoryStream = new MemoryStream(MemorySave))
                        {
						    checkPoint.LoadFromDisk(memoryStream);
					    }
					}
					else
						return false;
				}
            }
            // Also reached after a checkpoint was restored from memory, so true can mean the data
            // did not come from disk.
            return true;
        }

        /// <summary>
        /// Dropping the container makes the next immediate call reopen it; errors while disposing
        /// are ignored.
        /// </summary>
        public void CloseStorage()
        {
            try
            {
                if (storageContainer != null)
                {
                    storageContainer.Dispose();
                    storageContainer = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The caller owns and must dispose the returned stream; null means the container could not
        /// be opened or the file could not be read.
        /// </summary>
        public Stream OpenFile(string fileName)
        {
            try
            {
                if (storageContainer == null || storageContainer.IsDisposed)
                {
                    IAsyncResult result = this.storageDevice.BeginOpenContainer("Darkquest", null, null);
                    result.AsyncWaitHandle.WaitOne();
                    this.storageContainer = this.storageDevice.EndOpenContainer(result);
                    result.AsyncWaitHandle.Close();
                }
                return storageContainer.OpenFile(fileName, FileMode.Open);
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Any existing file is deleted first so the new stream starts empty; returns null on
        /// failure and the caller owns the stream.
        /// </summary>
        public Stream CreateFile(string fileName)
        {
            try
            {
                IAsyncResult result;
                if (storageContainer == null || storageContainer.IsDisposed)
                {
                    result = this.storageDevice.BeginOpenContainer("Darkquest", null, null);
                    result.AsyncWaitHandle.WaitOne();
                    this.storageContainer = this.storageDevice.EndOpenContainer(result);
                    result.AsyncWaitHandle.Close();
                }

                if (storageContainer.FileExists(fileName))
                    storageContainer.DeleteFile(fileName);
                Stream file = storageContainer.CreateFile(fileName);
                return file;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// For checkpoints the memory copy is written before the disk, so it survives a failing
        /// disk write and ImmediateLoad can fall back to it. All errors are swallowed, so the
        /// caller cannot tell whether the file was written.
        /// </summary>
        public void ImmediateSave(FileType fileType, string fileName, DarkQuestSilverlight.CheckpointData checkPoint)
        {
            try
            {
                if (fileType == FileType.Checkpoint)
                {
                    // The matching buffer is cleared first, so if serializing below throws it
                    // stays null instead of holding an older save.
                    if (fileName.EndsWith("_village"))
                        MemoryVillage = null;
                    else
                        MemorySave = null;
                    if (fileName.EndsWith("_village"))
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            // Live data is copied into the checkpoint's variables before
                            // serializing; the disk write further down relies on this having run
                            // and does not repeat it.
                            checkPoint.SaveLiveDataToVariables();
                            checkPoint.SaveToDisk(memoryStream);
                            MemoryVillage = memoryStream.ToArray();
                        }
                    }
                    else
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            checkPoint.SaveLiveDataToVariables();
                            checkPoint.SaveToDisk(memoryStream);
                            MemorySave = memoryStream.ToArray();
                        }
                    }
                }
                
                IAsyncResult result;
                if (storageContainer == null || storageContainer.IsDisposed)
                {
                    result = this.storageDevice.BeginOpenContainer("Darkquest", null, null);
                    result.AsyncWaitHandle.WaitOne();
                    this.storageContainer = this.storageDevice.EndOpenContainer(result);
                    result.AsyncWaitHandle.Close();
                }

					// Both file types are rewritten by deleting and creating the file, so a
					// failure between the two steps can leave no file.
					if (fileType == FileType.Settings)
					{
						if (storageContainer.FileExists(fileName))
							storageContainer.DeleteFile(fileName);
						using (Stream fileStream = storageContainer.CreateFile(fileName))
						{
							DarkQuestSilverlight.AppData.Settings.SaveToDisk(fileStream);
						}
					}
					else if (fileType == FileType.Checkpoint)
					{
					    if (storageContainer.FileExists(fileName))
					        storageContainer.DeleteFile(fileName);
					    using (Stream fileStream = storageContainer.CreateFile(fileName))
					    {
					        checkPoint.SaveToDisk(fileStream);
				        }
					}
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Advances the storage state machine by at most one step per call. Any exception resets it
        /// to None, closes the pending wait handle and disposes the container, so SelectStorage
        /// must be called again to retry.
        /// </summary>
        public void Update(GameTime time)
        {
            try
            {
                switch (BaseState)
                {
                    case BaseStorageStateId.ReadyToSelectStorageDevice:
                        // The selector cannot be shown while the system guide is open, so this
                        // state waits across frames until it closes.
                        if (!Guide.IsVisible)
                        {
                            asyncResult = StorageDevice.BeginShowSelector(Game1.Singleton.Gamepad.Index, null, null);
                            BaseState = BaseStorageStateId.SelectingStorageDevice;
                        }
                        break;

                    case BaseStorageStateId.SelectingStorageDevice:
                        // A cancelled selection yields a null device; the machine still returns to
                        // None but leaves StorageSelected unchanged and opens no container.
                        if (asyncResult.IsCompleted)
                        {
                            this.storageDevice = StorageDevice.EndShowSelector(asyncResult);
                            asyncResult.AsyncWaitHandle.Close();
                            BaseState = BaseStorageStateId.None;
                            if (storageDevice != null)
                            {
                                StorageSelected = true;
                                IAsyncResult result = this.storageDevice.BeginOpenContainer("Darkquest", null, null);
                                result.AsyncWaitHandle.WaitOne();
                                this.storageContainer = this.storageDevice.EndOpenContainer(result);
                                result.AsyncWaitHandle.Close();
                            }
                        }
                        break;

                    // Entry point for an extended operation: a missing or disconnected device
                    // sends the machine back through device selection first.
                    case BaseStorageStateId.ReadyToOpenStorageContainer:
                        // If we're not connected to a storage device anymore, pick a new one.
                        if (storageDevice == null || !storageDevice.IsConnected)
                            BaseState = BaseStorageStateId.ReadyToSelectStorageDevice;
                        else
                        {
                            asyncResult = this.storageDevice.BeginOpenContainer("Darkquest", null, null);
                            BaseState = BaseStorageStateId.OpeningStorageContainer;
                        }
                        break;

                    case BaseStorageStateId.OpeningStorageContainer:
                        if (asyncResult.IsCompleted)
                        {
                            this.storageContainer = this.storageDevice.EndOpenContainer(asyncResult);

                            BaseState = BaseStorageStateId.ExtendedState;
                        }
                        break;

                    case BaseStorageStateId.ExtendedState:
                        // A container that was lost or never opened sends the machine back to
                        // reopen it before the operation runs.
                        if (storageContainer == null)
                            BaseState = BaseStorageStateId.ReadyToOpenStorageContainer;
                        else
                        {
                            try
                            {
                                // Checkpoint cases use the global checkpoint and its SaveFileName,
                                // unlike the immediate methods, which take both as arguments.
                                switch (ExtendedState)
								{
									case ExtendedStorageStateId.LoadingSettings:
									    string path = DarkQuestSilverlight.AppData.Settings.GetSaveFilePath();
										if (storageContainer.FileExists(path))
										{
											using (Stream stream = storageContainer.OpenFile(path, FileMode.Open))
											{
												DarkQuestSilverlight.AppData.Settings.LoadFromDisk(stream);
											}
										}
										break;

									case ExtendedStorageStateId.SavingSettings:

									    string destPath = DarkQuestSilverlight.AppData.Settings.GetSaveFilePath();
										if (storageContainer.FileExists(destPath))
											storageContainer.DeleteFile(destPath);
										using (Stream stream = storageContainer.CreateFile(destPath))
										{
											DarkQuestSilverlight.AppData.Settings.SaveToDisk(stream);
										}
										break;

									case ExtendedStorageStateId.LoadingCheckpoint:
										if (storageContainer.FileExists(DarkQuestSilverlight.AppData.Checkpoint.SaveFileName))
										{
											using (Stream stream = storageContainer.OpenFile(DarkQuestSilverlight.AppData.Checkpoint.SaveFileName, FileMode.Open))
											{
												DarkQuestSilverlight.AppData.Checkpoint.LoadFromDisk(stream);
											}
										}
										break;

									case ExtendedStorageStateId.SavingCheckpoint:
										if (storageContainer.FileExists(DarkQuestSilverlight.AppData.Checkpoint.SaveFileName))
											storageContainer.DeleteFile(DarkQuestSilverlight.AppData.Checkpoint.SaveFileName);
										using (Stream stream = storageContainer.CreateFile(DarkQuestSilverlight.AppData.Checkpoint.SaveFileName))
										{
											DarkQuestSilverlight.AppData.Checkpoint.SaveToDisk(stream);
										}
										break;
								}
							}
							catch (IOException)
							{
							}
                            finally
							{
                                // The container is disposed after every extended operation,
                                // whether it succeeded, hit an IOException or did nothing, so
                                // later immediate calls reopen it.
                                try
                                {
                                    if (storageContainer != null)
                                    {
                                        storageContainer.Dispose();
                                        storageContainer = null;
                                    }
                                }
                                catch (Exception)
                                {

                                }
	                            // The machine always returns to idle here; ExtendedState keeps its
	                            // value and the next extended run repeats it unless a caller
	                            // changes it.
	                            BaseState = BaseStorageStateId.None;
							}
						}
                        break;
                }
            }
            catch (Exception)
            {
                BaseState = BaseStorageStateId.None;
				try
				{
				    if (asyncResult != null)
				    {
				        if (asyncResult.AsyncWaitHandle != null)
                        {
    				        asyncResult.AsyncWaitHandle.Close();
                            asyncResult = null;
                        }
				    }
					if (storageContainer != null)
					{
						storageContainer.Dispose();
						storageContainer = null;
					}
				}
				catch (Exception)
				{
				}
			}
		}
		
        /// <summary>
        /// Errors such as a missing device or file are swallowed, so a failed delete looks the same
        /// as a successful one.
        /// </summary>
        public void DeleteFile(string filename)
        {
            try
            {
                if (storageContainer == null || storageContainer.IsDisposed)
                {
                    IAsyncResult result = this.storageDevice.BeginOpenContainer("Darkquest", null, null);
                    result.AsyncWaitHandle.WaitOne();
                    this.storageContainer = this.storageDevice.EndOpenContainer(result);
                    result.AsyncWaitHandle.Close();
                }
                storageContainer.DeleteFile(filename);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns false both when the file is absent and when the container cannot be opened.
        /// </summary>
        public bool FileExists(string filename)
        {
            try
            {
                if (storageContainer == null || storageContainer.IsDisposed)
                {
                    IAsyncResult result = this.storageDevice.BeginOpenContainer("Darkquest", null, null);
                    result.AsyncWaitHandle.WaitOne();
                    this.storageContainer = this.storageDevice.EndOpenContainer(result);
                    result.AsyncWaitHandle.Close();
                }
                return storageContainer.FileExists(filename);
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
	
	#endregion
}
