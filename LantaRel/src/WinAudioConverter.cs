/*
 * Converts a WAV file to a 16-bit PCM AIFF file by streaming samples from one SndFile into
 * another. The output keeps the source's channel count and sample rate, which are copied from
 * infoIn after the input SndFile is opened on it.
 */
using System.IO;
using Core;
using LibSndFile;

namespace LantaRel
{
    public class WinAudioConverter : IAudioConverter
    {
        void IAudioConverter.ConvertWavToAiff(string sourcePath, string targetPath)
        {
            var infoIn = new SndFileInfo();
            var fsIn = File.OpenRead(sourcePath);
            var sfIn = new SndFile(fsIn, infoIn);
            var infoOut = new SndFileInfo
                              {
                                  Channels = infoIn.Channels,
                                  SamplesPerSecond = infoIn.SamplesPerSecond,
                                  Format = 0x020000 | 0x0002, // AIFF container, 16-bit PCM
                              };
            var fsOut = File.Create(targetPath);
            var sfOut = new SndFile(fsOut, infoOut);

            var samples = new short[512];
            int numRead;
            // Reads up to 512 shorts per call and writes only the numRead actually returned; the
            // loop ends when a read returns zero or less.
            while ((numRead = sfIn.Read(samples, typeof(short), samples.Length)) > 0)
            {
                try
                {
                    sfOut.Write(samples, numRead);
                }
                catch (SndFileException ex)
                {
                    // Only this one write error is ignored, and the loop continues with the next
                    // read; any other SndFileException propagates.
                    if (!ex.Message.Contains("Attempt to write a non-integer number of channels"))
                    {
                        throw;
                    }
                }
            }

            sfOut.Dispose(); // important to convert correctly!
            sfIn.Dispose();
            fsOut.Close();
            fsIn.Close();
        }
    }
}
