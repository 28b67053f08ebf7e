/*
 * Writes a stream of double samples to a WAV file. The constructor opens the file as 24-bit mono
 * at the given rate and passes any creation failure on to the caller. Write narrows each sample to
 * float and hands it to NAudio's WriteSample, which stores it in the file's 24-bit form. Dispose
 * closes the file, and after that every write is ignored.
 */
using System;
using System.Collections.Generic;
using NAudio.Wave;

namespace SOLRIZO.SoundIO
{
    public class WaveWriter:IDisposable
    {

       

        public string FileName;
        public WaveFormat waveFormat;
        public WaveFileWriter waveFileWriter;
        
        public WaveWriter(string fileName, int SampleRate, int Channels)
        {
            FileName = fileName;
            // The format is 24-bit mono at SampleRate.
            waveFormat = new WaveFormat(SampleRate, 24, 1);

            
            // If the file cannot be created, the failure goes on to the caller.
            try
            {
                waveFileWriter = new WaveFileWriter(FileName, waveFormat);
            }
            catch(Exception)
            {
                throw;
            }
            
        }

        
        
        

        public void Write(double sample)
        {
            // waveFileWriter is null after Dispose, so a late write returns without doing
            // anything.
            if (waveFileWriter == null) return;
            waveFileWriter.WriteSample((float)sample);
        }
        /// <summary>
        /// Samples are written one at a time in the order they are enumerated, and each is narrowed
        /// to float.
        /// </summary>
        public void Write(IEnumerable<double> samples)
        {
            if (waveFileWriter == null) return;
            foreach (double s in samples)
            {
                waveFileWriter.WriteSample((float)s);
            }
        }

        public void Dispose()
        {
            
            if (waveFileWriter == null) return;
            // Closing completes the WAV file. Setting the field to null makes a second Dispose and
            // any later write do nothing.
            waveFileWriter.Close();
            waveFileWriter.Dispose();
            waveFileWriter = null;
        }


    }
}
