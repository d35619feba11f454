// Stand-in for the Unity engine's web requests (UnityEngine.Networking) and audio mixer namespace
// (UnityEngine.Audio): a request for a local file URI reads the file at once; an OGG file is decoded by NVorbis.
using System;
using System.IO;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioClip m_clip;

        public bool compressed { get; set; }

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.m_clip;
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        internal string m_uri;
        internal AudioType m_audioType;

        public DownloadHandler downloadHandler { get; set; }

        public Result result { get; private set; } = Result.InProgress;

        public string error { get; private set; }

        /// <summary>
        /// Finishes before it returns, so result and error are already final, unlike Unity, where
        /// the request runs in the background and result stays InProgress until it completes.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                string path = new Uri(m_uri).LocalPath;
                if (downloadHandler is DownloadHandlerAudioClip handler)
                {
                    // Unity's audio handler also decodes other types such as WAV, but here any
                    // type other than OGG Vorbis fails.
                    if (m_audioType != AudioType.OGGVORBIS)
                    {
                        throw new InvalidDataException("unsupported audio type " + m_audioType);
                    }
                    using (NVorbis.VorbisReader reader = new NVorbis.VorbisReader(path))
                    {
                        handler.m_clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), (int)reader.TotalSamples, reader.Channels, reader.SampleRate, false);
                    }
                }
                result = Result.Success;
            }
            catch (Exception ex)
            {
                result = ex is FileNotFoundException || ex is DirectoryNotFoundException ? Result.ConnectionError : Result.DataProcessingError;
                error = ex.Message;
            }
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest { m_uri = uri, m_audioType = audioType, downloadHandler = new DownloadHandlerAudioClip() };
        }
    }
}
