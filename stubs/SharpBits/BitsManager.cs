// Stand-in for SharpBITS.Base, the .NET wrapper of the Windows Background Intelligent Transfer Service
// (BITS), with only the members that the DDM calls. A job transfers its files (http or file URLs) in the
// background of this process, each to a temporary file BIT*.tmp beside its target, and Complete() moves
// them into place, as BITS does. The jobs are kept in one XML file in QueueFolder, so EnumJobs() in
// another process finds them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace SharpBits.Base
{
    /// <summary>
    /// The states of a job, as BITS names them.
    /// </summary>
    public enum BitsJobState
    {
        Queued,
        Connecting,
        Transferring,
        Suspended,
        Error,
        TransientError,
        Transferred,
        Acknowledged,
        Cancelled
    }

    /// <summary>
    /// The jobs of the queue, by id.
    /// </summary>
    public class BitsJobs : Dictionary<Guid, BitsJob>
    {
    }

    /// <summary>
    /// The transfer queue.
    /// </summary>
    public class BitsManager : IDisposable
    {
        /// <summary>
        /// The folder of the queue file.
        /// </summary>
        public static readonly string QueueFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SharpBits");

        private static readonly string QueueFile = Path.Combine(QueueFolder, "Jobs.xml");

        /// <summary>
        /// The jobs that transfer in this process.
        /// </summary>
        private static readonly Dictionary<Guid, BitsJob> LocalJobs = new Dictionary<Guid, BitsJob>();

        /// <summary>
        /// The jobs read by the last EnumJobs; null before.
        /// </summary>
        public BitsJobs Jobs { get; private set; }

        /// <summary>
        /// Reads the jobs of the queue into Jobs.
        /// </summary>
        public BitsJobs EnumJobs()
        {
            var jobs = new BitsJobs();
            lock (LocalJobs)
            {
                foreach (var job in UpdateQueue(null, null))
                {
                    BitsJob local;
                    jobs[job.JobId] = LocalJobs.TryGetValue(job.JobId, out local) ? local : job;
                }
            }

            this.Jobs = jobs;
            return jobs;
        }

        /// <summary>
        /// A new, suspended job of the current user.
        /// </summary>
        public BitsJob CreateJob(string displayName)
        {
            var job = new BitsJob { JobId = Guid.NewGuid(), DisplayName = displayName, Owner = Environment.UserName, State = BitsJobState.Suspended };
            lock (LocalJobs)
            {
                LocalJobs[job.JobId] = job;
            }

            job.Save();
            return job;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Writes a job into the queue file, or removes it; returns the jobs of the queue.
        /// </summary>
        internal static List<BitsJob> UpdateQueue(BitsJob save, BitsJob remove)
        {
            Directory.CreateDirectory(QueueFolder);
            var serializer = new XmlSerializer(typeof(List<BitsJob>));
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (var stream = new FileStream(QueueFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        var jobs = stream.Length == 0 ? new List<BitsJob>() : (List<BitsJob>)serializer.Deserialize(stream);
                        if (save == null && remove == null)
                        {
                            return jobs;
                        }

                        jobs.RemoveAll(item => item.JobId == (save ?? remove).JobId);
                        if (save != null)
                        {
                            jobs.Add(save);
                        }
                        else
                        {
                            lock (LocalJobs)
                            {
                                LocalJobs.Remove(remove.JobId);
                            }
                        }

                        stream.SetLength(0);
                        serializer.Serialize(stream, jobs);
                        return jobs;
                    }
                }
                catch (IOException) when (attempt < 50)
                {
                    // Another process holds the queue file.
                    Thread.Sleep(20);
                }
            }
        }
    }

    /// <summary>
    /// A file of a job.
    /// </summary>
    public class BitsFile
    {
        public string RemoteName { get; set; }

        public string LocalName { get; set; }

        /// <summary>
        /// The BIT*.tmp file that the transfer writes.
        /// </summary>
        public string TemporaryName { get; set; }

        public long BytesTotal { get; set; }

        public long BytesTransferred { get; set; }

        public bool Completed { get; set; }
    }

    /// <summary>
    /// A job: files transferred together.
    /// </summary>
    public class BitsJob
    {
        private readonly object sync = new object();
        private volatile bool stopRequested;
        private Task transfer;

        public BitsJob()
        {
            this.Files = new List<BitsFile>();
        }

        public Guid JobId { get; set; }

        public string DisplayName { get; set; }

        public string Owner { get; set; }

        public BitsJobState State { get; set; }

        /// <summary>
        /// Extra HTTP header lines sent with each request ("Name: value", separated by CR LF).
        /// </summary>
        public string CustomHeaders { get; set; }

        public string ErrorDescription { get; set; }

        public List<BitsFile> Files { get; set; }

        [XmlIgnore]
        public long BytesTotal
        {
            get { return this.Files.Sum(file => file.BytesTotal); }
        }

        [XmlIgnore]
        public long BytesTransferred
        {
            get { return this.Files.Sum(file => file.BytesTransferred); }
        }

        /// <summary>
        /// Adds a file, to be transferred from the URL to the local path.
        /// </summary>
        public void AddFile(string remoteName, string localName)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(localName));
            Directory.CreateDirectory(folder);
            string temporaryName = Path.Combine(folder, "BIT" + Guid.NewGuid().ToString("N").Substring(0, 4).ToUpperInvariant() + ".tmp");
            this.Files.Add(new BitsFile { RemoteName = remoteName, LocalName = localName, TemporaryName = temporaryName });
            this.Save();
        }

        /// <summary>
        /// Starts or continues the transfer in the background.
        /// </summary>
        public void Resume()
        {
            lock (this.sync)
            {
                if (this.State == BitsJobState.Acknowledged || this.State == BitsJobState.Cancelled)
                {
                    throw new InvalidOperationException("The job is no longer in the queue.");
                }

                if (this.State == BitsJobState.Transferred || (this.transfer != null && !this.transfer.IsCompleted))
                {
                    return;
                }

                this.stopRequested = false;
                this.State = BitsJobState.Queued;
                this.transfer = Task.Run(() => this.Transfer());
            }

            this.Save();
        }

        /// <summary>
        /// Lets the current user complete or cancel a job of another user.
        /// </summary>
        public void TakeOwnership()
        {
            this.Owner = Environment.UserName;
            this.Save();
        }

        /// <summary>
        /// Moves the transferred files into place, deletes the rest and ends the job.
        /// </summary>
        public void Complete()
        {
            this.Stop();
            foreach (var file in this.Files)
            {
                if (file.Completed && File.Exists(file.TemporaryName))
                {
                    File.Delete(file.LocalName);
                    File.Move(file.TemporaryName, file.LocalName);
                }
                else
                {
                    File.Delete(file.TemporaryName);
                }
            }

            this.End(BitsJobState.Acknowledged);
        }

        /// <summary>
        /// Stops the transfer, deletes its temporary files and ends the job.
        /// </summary>
        public void Cancel()
        {
            this.Stop();
            this.Files.ForEach(file => File.Delete(file.TemporaryName));
            this.End(BitsJobState.Cancelled);
        }

        internal void Save()
        {
            BitsManager.UpdateQueue(this, null);
        }

        private void Stop()
        {
            Task running;
            lock (this.sync)
            {
                if (this.State == BitsJobState.Acknowledged || this.State == BitsJobState.Cancelled)
                {
                    throw new InvalidOperationException("The job is no longer in the queue.");
                }

                this.stopRequested = true;
                running = this.transfer;
            }

            running?.Wait();
        }

        private void End(BitsJobState state)
        {
            this.State = state;
            BitsManager.UpdateQueue(null, this);
        }

        private void Transfer()
        {
            try
            {
                foreach (var file in this.Files.Where(item => !item.Completed))
                {
                    this.SetState(BitsJobState.Connecting);
                    using (var source = this.OpenSource(file))
                    using (var target = File.Create(file.TemporaryName))
                    {
                        this.SetState(BitsJobState.Transferring);
                        file.BytesTransferred = 0;
                        var buffer = new byte[81920];
                        int count;
                        while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            if (this.stopRequested)
                            {
                                return;
                            }

                            target.Write(buffer, 0, count);
                            file.BytesTransferred += count;
                        }
                    }

                    file.Completed = true;
                    this.Save();
                }

                this.SetState(BitsJobState.Transferred);
            }
            catch (Exception ex)
            {
                this.ErrorDescription = ex.Message;
                this.SetState(BitsJobState.Error);
            }
        }

        private Stream OpenSource(BitsFile file)
        {
            var request = WebRequest.Create(file.RemoteName);
            if (request is HttpWebRequest && !string.IsNullOrEmpty(this.CustomHeaders))
            {
                foreach (string line in this.CustomHeaders.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    request.Headers.Add(line);
                }
            }

            var response = request.GetResponse();
            file.BytesTotal = response.ContentLength;
            return response.GetResponseStream();
        }

        private void SetState(BitsJobState state)
        {
            lock (this.sync)
            {
                if (!this.stopRequested)
                {
                    this.State = state;
                }
            }

            if (!this.stopRequested)
            {
                this.Save();
            }
        }
    }
}
