using NAudio.CoreAudioApi;

namespace SOLRIZO.SoundIO
{
    /// <summary>
    /// WasapiCapture that asks for no format conversion in exclusive mode: the auto-convert stream
    /// flags WasapiCapture always passes are shared-mode only, and exclusive initialisation fails
    /// with them.
    /// </summary>
    public class WasapiCaptureEx : WasapiCapture
    {
        public WasapiCaptureEx(MMDevice captureDevice, bool useEventSync, int audioBufferMillisecondsLength)
            : base(captureDevice, useEventSync, audioBufferMillisecondsLength)
        {
        }

        protected override AudioClientStreamFlags GetAudioClientStreamFlags()
        {
            if (ShareMode == AudioClientShareMode.Exclusive)
                return AudioClientStreamFlags.None;
            return base.GetAudioClientStreamFlags();
        }
    }
}
