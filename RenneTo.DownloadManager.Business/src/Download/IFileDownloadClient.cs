/*
 * Contract for a client that copies from SourceStream or SourceUrl to TargetPath in chunks of
 * ChunkSizeInBytes, reporting bytes written through Progress, with Start, StartDebug and Pause
 * controls.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Download
{
    public interface IFileDownloadClient
    {
        long BytesWritten { get; }
        long ContentLength { get; }
        bool Done { get; }
        Stream SourceStream { get; set; }
        string SourceUrl { get; set; }
        string TargetPath { get; set; }
        bool DisposeOnCompletion { get; set; }
        int ChunkSizeInBytes { get; set; }
        IProgress<long> Progress { get; set; }

        Task<bool> Start();
        Task<bool> StartDebug();
        void Pause();
    }
}
