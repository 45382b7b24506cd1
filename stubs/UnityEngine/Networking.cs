// Stand-in for UnityEngine.Networking, not the real one: a web request that can only read local
// file:// URIs (there is no network here) and an audio handler that turns an Ogg Vorbis file into an
// AudioClip whose length comes from the file's own headers. No samples are decoded.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        public string url { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public Result result { get; private set; } = Result.InProgress;

        public string error { get; private set; }

        /// <summary>Completes before it returns.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            byte[] data = null;
            try
            {
                var uri = new Uri(url);
                data = uri.IsFile ? File.ReadAllBytes(uri.LocalPath) : null;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or UriFormatException)
            {
            }

            if (data == null)
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            else
            {
                error = downloadHandler?.ReceiveData(data);
                result = error == null ? Result.Success : Result.DataProcessingError;
            }

            return new UnityWebRequestAsyncOperation { isDone = true, webRequest = this };
        }

        public void Dispose()
        {
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public abstract class DownloadHandler
    {
        /// <summary>Returns an error text, or null when the data was taken.</summary>
        internal abstract string ReceiveData(byte[] data);
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType _audioType;
        private AudioClip _audioClip;

        public DownloadHandlerAudioClip(string uri, AudioType audioType)
        {
            _audioType = audioType;
        }

        public bool streamAudio { get; set; }

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?._audioClip;

        internal override string ReceiveData(byte[] data)
        {
            if (_audioType != AudioType.OGGVORBIS)
            {
                return $"Audio type {_audioType} is not supported";
            }

            var length = ReadOggVorbisLength(data);
            if (length < 0f)
            {
                return "Failed to decode audio data";
            }

            _audioClip = new AudioClip { length = length };
            if (!streamAudio)
            {
                _audioClip.LoadAudioData();
            }

            return null;
        }

        /// <summary>
        /// Walks the Ogg pages: the sample rate comes from the Vorbis identification header and the
        /// length from the last page's granule position. -1 when the data is not Ogg Vorbis.
        /// </summary>
        private static float ReadOggVorbisLength(byte[] data)
        {
            var offset = 0;
            var sampleRate = 0;
            long lastGranule = -1;
            while (offset + 27 <= data.Length && Encoding.ASCII.GetString(data, offset, 4) == "OggS")
            {
                var granule = BitConverter.ToInt64(data, offset + 6);
                int segmentCount = data[offset + 26];
                var body = offset + 27 + segmentCount;
                if (body > data.Length)
                {
                    return -1f;
                }

                var bodyLength = 0;
                for (var i = 0; i < segmentCount; i++)
                {
                    bodyLength += data[offset + 27 + i];
                }

                if (body + bodyLength > data.Length)
                {
                    return -1f;
                }

                if (sampleRate == 0 && bodyLength >= 16 && data[body] == 1 && Encoding.ASCII.GetString(data, body + 1, 6) == "vorbis")
                {
                    sampleRate = BitConverter.ToInt32(data, body + 12);
                }

                if (granule >= 0)
                {
                    lastGranule = granule;
                }

                offset = body + bodyLength;
            }

            return sampleRate <= 0 || lastGranule < 0 ? -1f : (float)lastGranule / sampleRate;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new() { url = uri, downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
