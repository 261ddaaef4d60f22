/*
 * Writes tag metadata into an audio file through TagLib. PrepareAndTagFile picks a cover-art MIME
 * type from the image path's extension. It then calls TagFile, which opens the file as an AIFF
 * container, builds ID3v2 text frames, a genre and a front-cover picture, and saves them.
 * Afterwards PrepareAndTagFile deletes the local cover-art file. TagFile also sets TagLib's
 * process-wide ID3v2 defaults on every call, so any later ID3v2 writing in the same process uses
 * version 3 and forced UTF-16. TransformCovertArtPathToLargerImage is a separate helper that
 * rewrites a size segment in an image path.
 */
using System;
using System.IO;
using System.Reflection;
using log4net;
using TagLib;
using TagLib.Id3v2;

namespace Core
{
    public class Tagging
    {
        /// <summary>
        /// Takes the logger name from the declaring type by reflection, so the line works unchanged
        /// in any class.
        /// </summary>
        protected static readonly log4net.ILog logWriter = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private static bool TagFile(string sFilepath, TrackTAGS oTagData)
        {
            logWriter.Debug("Tagging file [" + sFilepath + "]");
            // Default settings for tags
            TagLib.Id3v2.Tag.DefaultVersion = 3;
            TagLib.Id3v2.Tag.ForceDefaultVersion = true;
            // These are static TagLib settings, not settings on oFile, so they stay in force for
            // the whole process after this method returns.
            TagLib.Id3v2.Tag.DefaultEncoding = TagLib.StringType.UTF16;
            TagLib.Id3v2.Tag.ForceDefaultEncoding = true;
            TagLib.Id3v2.Tag.UseNumericGenres = false;
            logWriter.Debug("Created generic settings");

            TagLib.File oFile;
            try {
                // Passes an explicit AIFF MIME type so the container is chosen whatever the file
                // extension. ReadStyle.None skips reading audio properties, since only the tags
                // change.
                oFile = TagLib.File.Create(sFilepath, "audio/x-aiff", ReadStyle.None);
            }
            catch (Exception e) {
                logWriter.Error("Failed loading file [" + sFilepath + "] into Aiff container, maybe it's not a valid .aiff file? [" + e + "]");
                // Wraps the TagLib failure so callers get the path in the message and the original
                // error as InnerException.
                throw new Exception("Failed loading file [" + sFilepath + "] into Aiff container, maybe it's not a valid .aiff file?", e);
            }

            try {
                // Frames are first collected in a standalone tag and then copied into the file's
                // tag in one step further down.
                TagLib.Id3v2.Tag id3Tag = new TagLib.Id3v2.Tag();
                TextInformationFrame titleFrame = new TextInformationFrame(new ByteVector("TIT2"), StringType.UTF16LE);
                titleFrame.Text = new String[] {oTagData.Title};
                id3Tag.AddFrame(titleFrame);
                logWriter.Debug("Added title frame [" + titleFrame.Text + "]");

                TextInformationFrame artistFrame = new TextInformationFrame(new ByteVector("TPE1"), StringType.UTF16LE);
                artistFrame.Text = new String[] {oTagData.Artist};
                id3Tag.AddFrame(artistFrame);
                logWriter.Debug("Added artist frame [" + artistFrame.Text + "]");

                // TDAT is an ID3v2.3 frame that holds a day and month, so it is only written when
                // the Year string carries a full date.
                TextInformationFrame dateFrame = new TextInformationFrame(new ByteVector("TDAT"), StringType.Latin1);
                dateFrame.TextEncoding = StringType.Latin1;
                DateTime releaseDate;
                // Parsing uses the current culture. For example, 2014-03-21 gives the day-month
                // text 2103. When parsing fails no TDAT frame is added, but TYER below is still
                // written.
                if (DateTime.TryParse(oTagData.Year, out releaseDate))
                {
                    dateFrame.Text = new String[] { releaseDate.ToString("ddMM") };
                    id3Tag.AddFrame(dateFrame);
                    logWriter.Debug("Added date frame [" + dateFrame.Text + "]");
                }

                TextInformationFrame yearFrame = new TextInformationFrame(new ByteVector("TYER"));
                // The Year string is stored unchanged, so a full date string goes into TYER
                // exactly as given.
                yearFrame.Text = new String[] {oTagData.Year};
                id3Tag.AddFrame(yearFrame);
                logWriter.Debug("Added year frame [" + yearFrame.Text + "]");

                TextInformationFrame publishingFrame = new TextInformationFrame(new ByteVector("TPUB"), StringType.UTF16LE);
                publishingFrame.Text = new String[] {oTagData.Label};
                id3Tag.AddFrame(publishingFrame);
                logWriter.Debug("Added publishing label frame [" + publishingFrame.Text + "]");

                TextInformationFrame remixedBy = new TextInformationFrame(new ByteVector("TPE4"), StringType.UTF16LE);
                remixedBy.Text = new String[] {oTagData.Remixer};
                id3Tag.AddFrame(remixedBy);
                logWriter.Debug("Added remixed by frame [" + remixedBy.Text + "]");

                // With overwrite set to true, the values built above replace the matching values
                // already in the file's tag. Genre and picture are set directly on the file tag
                // afterwards.
                id3Tag.CopyTo(oFile.Tag, true);
                logWriter.Debug("Copied frame to file object");

                // Replaces any existing genres with this single entry. Because numeric genres are
                // turned off above, it is stored as text.
                oFile.Tag.Genres = new String[] { oTagData.Genre};
                logWriter.Debug("Added genres [" + oFile.Tag.Genres.Length + "]");

                // CoverArt is a local file path here. The Picture constructor reads the file's
                // bytes, so a missing file throws, and that exception is logged and rethrown by
                // the catch below.
                if (oTagData.CoverArt != null && !oTagData.CoverArt.Equals(""))
                {
                    logWriter.Debug("Tagging file with picture [" + oTagData.CoverArt + "] [" + oTagData.CoverArt_MIME + "]");
                    //Set the file covert art
                    Picture img2 = new Picture(oTagData.CoverArt);

                    // Guarded so that Data.Count is only read when debug logging is on.
                    if (logWriter.IsDebugEnabled)
                    {
                        logWriter.Debug("Loaded cover art Bytes[" + img2.Data.Count + "]");
                    }

                    img2.Type = PictureType.FrontCover;
                    // CoverArt_MIME is filled in by PrepareAndTagFile before it calls this method.
                    img2.MimeType = oTagData.CoverArt_MIME;
                    img2.Description = "FrontCover";
                    logWriter.Debug("Set extended picture data Type[" + img2.Type + "] MimeType[" + img2.MimeType + "] Description[" + img2.Description + "]");

                    // Replaces every existing picture in the tag with this single front cover.
                    oFile.Tag.Pictures = new IPicture[] { img2 };
                    logWriter.Debug("No of pictures registered [" + oFile.Tag.Pictures.Length + "]");
                }
                else
                {
                    logWriter.Debug("No cover art to add");
                }

                // Nothing reaches the disk until Save. If an earlier step throws, the file on disk
                // keeps its old tags.
                oFile.Save();
                logWriter.Debug("Tags saved");

                return true;
            }
            catch (Exception ex)
            {
                // Logs the error and rethrows the original exception unchanged, so
                // PrepareAndTagFile and its caller still see it.
                logWriter.Error("Exception [" + APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex) + "]");
                throw;
            }
        }

        public static string TransformCovertArtPathToLargerImage(string coverArtPath)
        {
            // Only paths containing the domain checked here are changed. For example, a path
            // containing /24x24/ comes back with /212x212/ instead; any other path is returned as
            // it is. A null path throws from Contains.
            if (coverArtPath.Contains("beatport.com"))
            {
                logWriter.Debug("Transforming [beatport.com] cover art [" + coverArtPath + "] to larger image");
                coverArtPath = coverArtPath.Replace("/24x24/", "/212x212/");
                logWriter.Debug("Transformed [" + coverArtPath + "]");
            }

            return coverArtPath;
        }

        public static bool PrepareAndTagFile(string pathToFile, TrackTAGS tagsToSet)
        {
            logWriter.Info("Tagging track [" + pathToFile + "]");

            // Defaults to JPEG and switches to PNG only for a .png extension, in any letter case.
            // So a .gif path or a path with no extension is labelled image/jpeg.
            if (tagsToSet.CoverArt != null && !tagsToSet.CoverArt.Equals(""))
            {
                // Prep cover art MIME type
                string sCoverArtExtension = Path.GetExtension(tagsToSet.CoverArt);
                tagsToSet.CoverArt_MIME = "image/jpeg";
                if (sCoverArtExtension.ToLower().Equals(".png"))
                {
                    tagsToSet.CoverArt_MIME = "image/png";
                }
                logWriter.Debug("MIME type [" + tagsToSet.CoverArt_MIME + "]");
            }

            try
            {
                // The bool result is ignored because TagFile either returns true or throws. An
                // exception propagates before the deletion step, so a failed tagging leaves the
                // cover image file in place.
                TagFile(pathToFile, tagsToSet);
            }
            catch (Exception)
            {
                throw;
            }

            // Deletion runs only after tagging has succeeded. A failure here returns false even
            // though the audio file has already been tagged and saved.
            if (tagsToSet.CoverArt != null && !tagsToSet.CoverArt.Equals("") && System.IO.File.Exists(tagsToSet.CoverArt))
                try
                {
                    // Delete Cover Art File
                    System.IO.File.Delete(tagsToSet.CoverArt);
                }
                catch (Exception ex)
                {
                    logWriter.Error("Failed deleting temp cover art file [" + APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex) + "]");
                    return false;
                }

            // True means tagging succeeded and any cover-art cleanup succeeded too.
            return true;
        }
    }
}
