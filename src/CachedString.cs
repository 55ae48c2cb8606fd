using System;
using System.IO;


namespace Xamarin.InsightsCore
{
    /// <summary>
    ///     An atomic storage container for a string that is cached in-memory 
    /// </summary>
    class CachedString
    {
        string hash;
        string cache;

        readonly string id;
        volatile bool flushQueued;

        /// <summary>
        ///     To save on the cost of hashing we allow the cache to bypass the hashing process and always update the value.
        /// </summary>
        public readonly bool DoNotHash;

        public delegate void SavedEventHandler(object sender);

        public event SavedEventHandler FlushedToDisk;

        /// <summary>
        ///     Needed for multithreaded padlock patterns, allows for thread safe write functions 
        /// </summary>
        readonly object lockObj = new object();

        public CachedString(string id, bool doNotHash = false)
        {
            cache = "";
            DoNotHash = doNotHash;

            lock (lockObj)
            {
                try
                {
                    if (DoNotHash)
                    {
                        cache = IOWriter.ReadDiskImage(id);
                    }
                    else
                    {
                        hash = IOWriter.ReadDiskImage(id);
                    }

                }
                catch (FileNotFoundException)
                {
                    hash = "";
                    cache = "";
                }
                catch (IOException)
                {
                    hash = "";
                    cache = "";
                    Device.PlatformServices.DeleteFile(id);
                }
                catch (Exception ex)
                {
                    Device.PlatformServices.LogWarning(String.Format("Unexpected exception when reading disk image ({0}): {1}", id, ex.Message));
                    hash = "";
                    cache = "";
                    Device.platformServices.DeleteFile(id);
                }
            }

            flushQueued = false;
            this.id = id;
        }

        public override string ToString()
        {
            return (cache);
        }

        /// <summary>
        /// Updates the current data to the current value and writes it to disk ONLY if the hash has changed.
        /// </summary>
        /// <param name="data">The data that needs to be cached.</param>
        /// <param name="sync">If set to <c>true</c> the data is written to disk immediately.</param>
        public bool Update(string data, bool sync = false)
        {
            lock (lockObj)
            {
                if (!DoNotHash)
                {
                    var newHash = ComputeHash(data);
                    if (String.Compare(newHash, hash, StringComparison.CurrentCulture) == 0)
                        return (false);

                    hash = newHash;
                }
            
                // The CachedString must be updated regardless of the hash to avoid heartbeat containers being caches while new ones are added.
                cache = data;

                if (sync)
                {
                    FlushToDisk(false);
                }
                else
                {
                    QueueFlush();
                }
            }
            return (true);
        }

        void QueueFlush()
        {
            if (flushQueued)
            {
                return;
            }

            flushQueued = true;
            Utilities.Delay(1000).ContinueWith(task => 
            {
                lock (lockObj)
                {
                    flushQueued = false;
                    FlushToDisk(true); 
                }
            });
        }

        void FlushToDisk(bool fireEvent)
        {
            lock (lockObj)
            {
                IOWriter.WriteDiskImage(id, DoNotHash ? cache : hash);

                if (fireEvent && FlushedToDisk != null)
                    FlushedToDisk(this);
            }
        }

        static string ComputeHash (string data)
        {
            return Device.PlatformServices.GenerateHash(data);
        }
    }
}
