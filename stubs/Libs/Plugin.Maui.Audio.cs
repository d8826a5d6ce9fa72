// Stands for Plugin.Maui.Audio: a player that reads its sound, prints "[sound] <file name>" and ends after the sound's length.
namespace Plugin.Maui.Audio
{
    public interface IAudioManager
    {
        IAudioPlayer CreatePlayer(Stream audioStream);
    }

    /// <summary>
    /// This stub player offers only Duration, PlaybackEnded and Play, while the real IAudioPlayer
    /// also has Stop, Pause, Seek, Volume and more.
    /// </summary>
    public interface IAudioPlayer : IDisposable
    {
        /// <summary>Length of the sound in seconds.</summary>
        double Duration { get; }
        event EventHandler PlaybackEnded;
        void Play();
    }

    public class AudioManager : IAudioManager
    {
        public static IAudioManager Current { get; } = new AudioManager();

        public IAudioPlayer CreatePlayer(Stream audioStream) => new AudioPlayer(audioStream);
    }

    /// <summary>
    /// Reads the whole stream when created; a WAV sound lasts its data size over its byte rate,
    /// any other format lasts nothing.
    /// </summary>
    public class AudioPlayer : IAudioPlayer
    {
        readonly string name;
        readonly CancellationTokenSource playing = new CancellationTokenSource();

        public double Duration { get; }
        public event EventHandler PlaybackEnded;

        public AudioPlayer(Stream audioStream)
        {
            name = audioStream is FileStream file ? Path.GetFileName(file.Name) : "stream";
            using (audioStream)
            {
                var bytes = new MemoryStream();
                audioStream.CopyTo(bytes);
                Duration = WavSeconds(bytes.ToArray());
            }
        }

        public void Play()
        {
            Console.WriteLine($"[sound] {name}");
            var token = playing.Token;
            Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(Duration), token);
                PlaybackEnded?.Invoke(this, EventArgs.Empty);
            }, token);
        }

        public void Dispose()
        {
            playing.Cancel();
        }

        static double WavSeconds(byte[] wav)
        {
            if (wav.Length < 12 || Text(wav, 0) != "RIFF" || Text(wav, 8) != "WAVE")
            {
                return 0;
            }
            uint byteRate = 0;
            for (long at = 12; at + 8 <= wav.Length;)
            {
                string id = Text(wav, (int)at);
                uint size = BitConverter.ToUInt32(wav, (int)at + 4);
                if (id == "fmt " && at + 20 <= wav.Length)
                {
                    byteRate = BitConverter.ToUInt32(wav, (int)at + 16);
                }
                else if (id == "data" && byteRate > 0)
                {
                    return (double)size / byteRate;
                }
                at += 8 + size + (size & 1);
            }
            return 0;
        }

        static string Text(byte[] bytes, int at) => System.Text.Encoding.ASCII.GetString(bytes, at, 4);
    }
}
