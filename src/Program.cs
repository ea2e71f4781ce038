/*
 * A command-line tool that runs one Magick.NET image operation per run, chosen by the cmd option,
 * and reports back through the process exit code and an INI data-exchange file. Main parses the
 * options into ApplicationArguments and dispatches to a static method, which returns an Errors
 * value that becomes the exit code. Most methods load src, transform it and write dst. On any
 * exception they put the message under [error] msg in the exchange file. The info command writes
 * image facts to [info] and [exif] instead of an image. Combine, scale and writeText work frame by
 * frame on collections, and writeText renders captions and then reuses the collection overload of
 * CombineImages.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Text;

using ImageMagick;
using CommandLineParser.Core;
using IniParser;
using IniParser.Model;

namespace ImgEng
{
    /// <summary>
    /// Exit codes returned by Main; OK is 0 and the rest follow in order as 1 to 6, so a caller can
    /// tell load, argument, operation and save failures apart.
    /// </summary>
    internal enum Errors
    {
        OK = 0,
        UnknownError,
        SourceFileLoadFail,
        OperationException,
        WrongArgument,
        UnsupportedOperation,
        FileSaveFail,
    };

    /// <summary>
    /// Placement modes for overlays and captions. The positional members take their values from
    /// Gravity, so ImageWriteText can cast one to Gravity directly. FILL_STRETCH and FILL_REPEAT
    /// are plain values that are tested before any such cast.
    /// </summary>
    internal enum CombineHow
    {
        CENTER          = Gravity.Center,
        UP_LEFT         = Gravity.Northwest,
        UP              = Gravity.North,
        UP_RIGHT        = Gravity.Northeast,
        RIGHT           = Gravity.East,
        BOTTOM_RIGHT    = Gravity.Southeast,
        BOTTOM          = Gravity.South,
        BOTTOM_LEFT     = Gravity.Southwest,
        LEFT            = Gravity.West,
        /// <summary>
        /// The overlay is resized to each source frame's size.
        /// </summary>
        FILL_STRETCH    = 10,
        /// <summary>
        /// The overlay is tiled across each source frame from its top-left corner.
        /// </summary>
        FILL_REPEAT     = 11,
    }

    class Program
    {
        /// <summary>
        /// Property bag filled by the parser in Main. The option names differ from some property
        /// names: def, color, xPos and yPos fill dataExchangeFile, colorHtml, x and y.
        /// </summary>
        public class ApplicationArguments
        {
            public string cmd { get; set; }
            public string src { get; set; }
            public string dst { get; set; }
            public string addImg { get; set; }
            /// <summary>
            /// Cast to CombineHow by Main for combine and writeText.
            /// </summary>
            public int chow { get; set; }
            /// <summary>
            /// Overlay transparency in percent; 0 keeps the overlay opaque, and values from 1 to 99
            /// scale its alpha down.
            /// </summary>
            public int transp { get; set; }
            public string dataExchangeFile { get; set; }
            public double percent { get; set; }
            /// <summary>
            /// Strings rather than numbers so that scale can accept either a pixel count such as
            /// 320 or a percentage such as 50%.
            /// </summary>
            public string width { get; set; }
            public string height { get; set; }
            public int fontSize { get; set; }
            public int fontWeight { get; set; }
            public string fontFamily { get; set; }
            public string text { get; set; }
            public string colorHtml { get; set; }
            public int angle { get; set; }
            public string enhance { get; set; }
            public int quality { get; set; }
            public int x { get; set; }
            public int y { get; set; }
        }

        /// <summary>
        /// Returns the Errors value of the chosen command as the process exit code.
        /// </summary>
        static int Main(string[] args)
        {
            FluentCommandLineParser<ApplicationArguments> fluentBuilder = new FluentCommandLineParser<ApplicationArguments>();

            // def, cmd and src are required; leaving one out makes Parse report errors and Main
            // return WrongArgument.
            fluentBuilder.Setup(arg => arg.dataExchangeFile).As("def").Required();
            fluentBuilder.Setup(arg => arg.cmd).As("cmd").Required();
            fluentBuilder.Setup(arg => arg.src).As("src").Required();
            fluentBuilder.Setup(arg => arg.dst).As("dst");
            fluentBuilder.Setup(arg => arg.addImg).As("addImg");
            fluentBuilder.Setup(arg => arg.chow).As("chow").SetDefault(0);
            fluentBuilder.Setup(arg => arg.transp).As("transp").SetDefault(0);
            fluentBuilder.Setup(arg => arg.percent).As("percent").SetDefault(0.0);
            fluentBuilder.Setup(arg => arg.width).As("width").SetDefault("0");
            fluentBuilder.Setup(arg => arg.height).As("height").SetDefault("0");
            // Point size used when writeText renders a caption.
            fluentBuilder.Setup(arg => arg.fontSize).As("fontSize").SetDefault(72);
            // Stored as int so it can be parsed from the command line, then cast back to
            // FontWeight in the writeText case.
            fluentBuilder.Setup(arg => arg.fontWeight).As("fontWeight").SetDefault((int)ImageMagick.FontWeight.Normal);
            fluentBuilder.Setup(arg => arg.fontFamily).As("fontFamily");
            fluentBuilder.Setup(arg => arg.text).As("text");
            // Read through ColorTranslator.FromHtml by writeText and through MagickColor by
            // create, so a name such as Black or an #RRGGBB value works.
            fluentBuilder.Setup(arg => arg.colorHtml).As("color").SetDefault("Black");
            fluentBuilder.Setup(arg => arg.angle).As("angle");
            fluentBuilder.Setup(arg => arg.enhance).As("enhance");
            fluentBuilder.Setup(arg => arg.quality).As("quality");
            fluentBuilder.Setup(arg => arg.x).As("xPos");
            fluentBuilder.Setup(arg => arg.y).As("yPos");

            var result = fluentBuilder.Parse(args);
            // Parse errors return before any dispatch, so nothing is written to the exchange file
            // in this case.
            if(result.HasErrors)
                return (int)Errors.WrongArgument;

            // The command name is matched exactly and is case-sensitive; an unknown name returns
            // UnknownError.
            switch(fluentBuilder.Object.cmd)
            {
            case "info":
                return (int)Program.ImageInfo(fluentBuilder.Object.src, fluentBuilder.Object.dataExchangeFile);
            case "convert":
                return (int)Program.ConvertImage(fluentBuilder.Object.src, fluentBuilder.Object.dst, fluentBuilder.Object.dataExchangeFile);
            case "combine":
                return (int)Program.CombineImages(fluentBuilder.Object.src, fluentBuilder.Object.addImg, fluentBuilder.Object.dst, (CombineHow)fluentBuilder.Object.chow, fluentBuilder.Object.transp, fluentBuilder.Object.dataExchangeFile);
            case "scale":
                return (int)Program.ImageScale(fluentBuilder.Object.src, fluentBuilder.Object.dst, fluentBuilder.Object.width, fluentBuilder.Object.height, fluentBuilder.Object.dataExchangeFile);
            case "writeText":
                return (int)Program.ImageWriteText(fluentBuilder.Object.src, fluentBuilder.Object.dst, fluentBuilder.Object.text, fluentBuilder.Object.fontFamily, fluentBuilder.Object.fontSize, (ImageMagick.FontWeight)fluentBuilder.Object.fontWeight, fluentBuilder.Object.colorHtml, (CombineHow)fluentBuilder.Object.chow, fluentBuilder.Object.transp, fluentBuilder.Object.dataExchangeFile);
            case "rotate":
                // rotate passes both flip flags as false, so only the angle has an effect.
                return (int)Program.RotateImage(fluentBuilder.Object.src, fluentBuilder.Object.dst, fluentBuilder.Object.angle, false, false, fluentBuilder.Object.dataExchangeFile);
            case "flipV":
                // flipV and flipH pass angle 0 so that RotateImage skips rotation and reaches its
                // flip branches.
                return (int)Program.RotateImage(fluentBuilder.Object.src, fluentBuilder.Object.dst, 0, false, true, fluentBuilder.Object.dataExchangeFile);
            case "flipH":
                return (int)Program.RotateImage(fluentBuilder.Object.src, fluentBuilder.Object.dst, 0, true, false, fluentBuilder.Object.dataExchangeFile);
            case "enhance":
                return (int)Program.EnhanceImage(fluentBuilder.Object.src, fluentBuilder.Object.dst, fluentBuilder.Object.enhance, fluentBuilder.Object.dataExchangeFile);
            case "create":
                // create writes to the path given as src. Its width and height are parsed here,
                // before any try block, so they must be plain whole numbers; only scale
                // understands the percent form.
                return (int)Program.CreateImage(fluentBuilder.Object.src, int.Parse(fluentBuilder.Object.width), int.Parse(fluentBuilder.Object.height), fluentBuilder.Object.colorHtml, fluentBuilder.Object.dataExchangeFile);
            case "quality":
                return (int)Program.SetQualityImage(fluentBuilder.Object.src, fluentBuilder.Object.dst, fluentBuilder.Object.quality, fluentBuilder.Object.dataExchangeFile);
            case "crop":
                return (int)Program.ImageCrop(fluentBuilder.Object.src, fluentBuilder.Object.dst, fluentBuilder.Object.x, fluentBuilder.Object.y, fluentBuilder.Object.width, fluentBuilder.Object.height, fluentBuilder.Object.dataExchangeFile);
            default:
                return (int)Errors.UnknownError;
            }
        }
        /// <summary>
        /// Sets one key and saves the whole exchange file as UTF-16. Each call reads the existing
        /// file first, so values from earlier calls in the same run are kept, and a repeated key
        /// keeps only its last value.
        /// </summary>
        private static void WriteResult(string dataExchangeFile, string section, string key, string value)
        {
            FileIniDataParser parser = new FileIniDataParser();

            IniData data;
            try
            {
                // If the file is missing or cannot be read, the code starts from an empty
                // document, and writing it replaces whatever was there.
                data = parser.ReadFile(dataExchangeFile, Encoding.Unicode);
            }
            catch(Exception)
            {
                data = new IniData();
            }

            data[section][key] = value;
            parser.WriteFile(dataExchangeFile, data, Encoding.Unicode);
        }
        /// <summary>
        /// All errors share the single key msg, so only the most recent message survives.
        /// </summary>
        private static void WriteException(string dataExchangeFile, string value)
        {
            WriteResult(dataExchangeFile, "error", "msg", value);
        }
        /// <summary>
        /// Loads src as a single image and writes each readable EXIF tag to [exif], named by its
        /// tag, then the width and height to [info] as w and h. A load or read failure returns
        /// SourceFileLoadFail with the message recorded.
        /// </summary>
        private static Errors ImageInfo(string src, string dataExchangeFile)
        {
            try
            {
                ImageMagick.MagickImage image = new ImageMagick.MagickImage(src);

                ImageMagick.IExifProfile profile = image.GetExifProfile();
                if (profile != null)
                {
                    foreach(var exifValue in profile.Values)
                    {
                        String strVal = "";
                        
                        // Tags of undefined type are skipped completely.
                        if(exifValue.DataType==ImageMagick.ExifDataType.Undefined)
                            continue;

                        if (exifValue.IsArray)
                        {
                            if(exifValue.DataType==ImageMagick.ExifDataType.Byte)
                            {
                                // Byte arrays are decoded as UTF-16 text and cut at the first NUL
                                // character.
                                string decodedText = Encoding.Unicode.GetString((byte[])exifValue.GetValue());
                                for (int i = 0; i < decodedText.Length; i++)
                                {
                                    if(decodedText[i]==0) break;
                                    strVal += decodedText[i].ToString();
                                }
                            }
                            else if(exifValue.DataType==ImageMagick.ExifDataType.Long)
                            {
                                // Long and Short arrays are joined with commas, for example 1,2,3.
                                uint[] values = (uint[])exifValue.GetValue();
                                for (int j = 0; j < values.Length; j++)
                                {
                                    if(j>0)
                                        strVal += ",";
                                    strVal += values[j].ToString();
                                }
                            }
                            else if(exifValue.DataType==ImageMagick.ExifDataType.Short)
                            {
                                short[] values = (short[])exifValue.GetValue();
                                for (int j = 0; j < values.Length; j++)
                                {
                                    if(j>0)
                                        strVal += ",";
                                    strVal += values[j].ToString();
                                }
                            }
                            else
                            {
                                // Other array element types end up with an empty value, so the
                                // check below leaves them out of the exchange file.
                                var val = exifValue.GetValue();
                                val.ToString();
                                strVal = "";
                            }
                        }
                        else
                            strVal = exifValue.ToString();

                        // Only tags with a name and a non-empty value are recorded; each one costs
                        // a full read and write of the exchange file.
                        if(exifValue.Tag!=null&&strVal!="")
                            WriteResult(dataExchangeFile, "exif", exifValue.Tag.ToString(), (strVal!=null?strVal:""));
                    }
                }
                WriteResult(dataExchangeFile, "info", "w", image.Width.ToString());
                WriteResult(dataExchangeFile, "info", "h", image.Height.ToString());

            }
            catch (ImageMagick.MagickException ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.SourceFileLoadFail;
            }
            catch (Exception ex)
            {
                WriteException(dataExchangeFile, ex.Message); 
                return Errors.SourceFileLoadFail;
            }

            return Errors.OK;
        }

        /// <summary>
        /// Loads the source and overlay files as collections, so animated or multi-page files keep
        /// every frame. Either load failing returns SourceFileLoadFail. The actual compositing is
        /// left to the collection overload.
        /// </summary>
        private static Errors CombineImages(string src, string imgAdd, string dst, CombineHow combineHow, int imgAddTransparency, string dataExchangeFile)
        {
            ImageMagick.MagickImageCollection srcImgCol;
            ImageMagick.MagickImageCollection addImgCol;
            try
            {
                srcImgCol = new ImageMagick.MagickImageCollection(src);
            }
            catch (ImageMagick.MagickException ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.SourceFileLoadFail;
            }
            catch (Exception ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.SourceFileLoadFail;
            }
            try
            {
                addImgCol = new ImageMagick.MagickImageCollection(imgAdd);
            }
            catch (ImageMagick.MagickException ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.SourceFileLoadFail;
            }
            catch (Exception ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.SourceFileLoadFail;
            }

            return Program.CombineImages(srcImgCol, addImgCol, dst, combineHow, imgAddTransparency, dataExchangeFile);
        }

        /// <summary>
        /// Draws the overlay frames onto the source frames in place and writes the whole source
        /// collection to dst. Overlay frame n goes onto source frame n, and the last overlay frame
        /// is reused once the overlay collection runs out. Any failure during compositing or
        /// writing returns OperationException with the message recorded.
        /// </summary>
        private static Errors CombineImages(ImageMagick.MagickImageCollection srcImgCol, ImageMagick.MagickImageCollection addImgCol, string dst, CombineHow combineHow, int imgAddTransparency, string dataExchangeFile)
        {
            if (combineHow == CombineHow.FILL_STRETCH)
            {
                try
                {
                    ImageMagick.MagickImage addCurr = (ImageMagick.MagickImage)addImgCol[0];
                    int n = 0;
                    foreach (ImageMagick.IMagickImage<byte> crItem in srcImgCol)
                    {
                        // A fresh copy is resized for each frame so that the stored overlay frame
                        // keeps its original size and alpha.
                        ImageMagick.MagickImage addAfterResize = new ImageMagick.MagickImage(addCurr);

                        ImageMagick.MagickGeometry geom = new ImageMagick.MagickGeometry();
                        // When the frame height is nonzero the aspect ratio is ignored, so a
                        // 100x50 overlay on a 400x300 frame becomes exactly 400x300.
                        geom.IgnoreAspectRatio = crItem.Height != 0;

                        geom.Width = crItem.Width;
                        geom.Height = crItem.Height;

                        addAfterResize.Resize(geom);

                        if (imgAddTransparency > 0)
                        {
                            // Enables an alpha channel first so that even an overlay with no
                            // transparency of its own can be made see-through.
                            addAfterResize.Alpha(ImageMagick.AlphaOption.Set);
                            // For example, transp 50 gives 100/50 = 2 and halves every alpha
                            // value, and transp 75 gives 4 and leaves a quarter.
                            double alphaDivisor = 100.0 / (100 - imgAddTransparency);
                            addAfterResize.Evaluate(ImageMagick.Channels.Alpha, ImageMagick.EvaluateOperator.Divide, alphaDivisor);

                            crItem.Composite(addAfterResize, 0, 0, ImageMagick.CompositeOperator.SrcOver);
                        }
                        else
                        {
                            // With no transparency, alpha is turned off so the stretched overlay
                            // is drawn fully opaque and covers the whole frame.
                            addAfterResize.Alpha(ImageMagick.AlphaOption.Off);
                            crItem.Composite(addAfterResize, 0, 0, ImageMagick.CompositeOperator.SrcOver);
                        }

                        ++n;
                        // Overlay frames are paired with source frames by index. When the overlay
                        // collection is shorter, its last frame is reused for every remaining
                        // source frame; each frame's fresh copy gets the alpha division.
                        if (addImgCol.Count > n)
                        {
                            addCurr = (ImageMagick.MagickImage)addImgCol[n];
                        }
                    }

                    // Every frame changed in place above is written together; the output format
                    // follows the dst path.
                    srcImgCol.Write(dst);
                }
                catch (ImageMagick.MagickException ex)
                {
                    WriteException(dataExchangeFile, ex.Message);
                    return Errors.OperationException;
                }
                catch (Exception ex)
                {
                    WriteException(dataExchangeFile, ex.Message);
                    return Errors.OperationException;
                }
            }
            else if (combineHow == CombineHow.FILL_REPEAT)
            {
                try
                {
                    ImageMagick.MagickImage addCurr = (ImageMagick.MagickImage)addImgCol[0];
                    bool first = true;
                    int n = 0;
                    foreach (ImageMagick.IMagickImage<byte> crItem in srcImgCol)
                    {
                        // Here the alpha is divided on the stored overlay frame itself, not on a
                        // copy. The first flag stops a reused frame from being divided again on
                        // later source frames, and it is set back to true only when a new overlay
                        // frame is taken.
                        if (first && imgAddTransparency > 0)
                        {
                            addCurr.Alpha(ImageMagick.AlphaOption.Set);
                            double alphaDivisor = 100.0 / (100 - imgAddTransparency);
                            addCurr.Evaluate(ImageMagick.Channels.Alpha, ImageMagick.EvaluateOperator.Divide, alphaDivisor);
                            first = false;
                        }

                        // Tiles step by the overlay size from 0,0. For example, a 100-wide tile on
                        // a 250-wide frame is drawn at x 0, 100 and 200, and the last tile is
                        // clipped at the frame edge.
                        for(int iW=0; iW<crItem.Width;iW+=(int)addCurr.Width)
                        {
                            for(int jH=0; jH<crItem.Height;jH+=(int)addCurr.Height)
                            {
                                crItem.Composite(addCurr, iW, jH, ImageMagick.CompositeOperator.SrcOver);
                            }
                        }
                        ++n;
                        // Pairing by index works the same way as in the stretch branch.
                        if (addImgCol.Count > n)
                        {
                            addCurr = (ImageMagick.MagickImage)addImgCol[n];
                            first = true;
                        }
                    }

                    srcImgCol.Write(dst);
                }
                catch (ImageMagick.MagickException ex)
                {
                    WriteException(dataExchangeFile, ex.Message);
                    return Errors.OperationException;
                }
                catch (Exception ex)
                {
                    WriteException(dataExchangeFile, ex.Message);
                    return Errors.OperationException;
                }
            }
            else
            {
                try
                {
                    ImageMagick.MagickImage addCurr = (ImageMagick.MagickImage)addImgCol[0];
                    bool first = true;
                    // Once set, this flag is never cleared, so with a nonzero transparency every
                    // frame is blended with SrcOver.
                    bool ommitAlphaToggle = false;
                    int n = 0;
                    foreach (ImageMagick.IMagickImage<byte> crItem in srcImgCol)
                    {
                        int x, y;

                        if (first && imgAddTransparency > 0)
                        {
                            addCurr.Alpha(ImageMagick.AlphaOption.Set);
                            double alphaDivisor = 100.0 / (100 - imgAddTransparency);
                            addCurr.Evaluate(ImageMagick.Channels.Alpha, ImageMagick.EvaluateOperator.Divide, alphaDivisor);
                            first = false;
                            ommitAlphaToggle = true;
                        }

                        x = y = 0;

                        // Offsets align the overlay to the chosen edge or corner. For example, a
                        // 400x300 frame with a 100x50 overlay gives CENTER at 150,125,
                        // BOTTOM_RIGHT at 300,250 and UP_LEFT at 0,0.
                        switch(combineHow)
                        {
                            case CombineHow.CENTER:
                                x = (int)(crItem.Width - addCurr.Width) / 2;
                                y = (int)(crItem.Height - addCurr.Height) / 2;
                                break;
                            case CombineHow.UP:
                                x = (int)(crItem.Width - addCurr.Width) / 2;
                                break;
                            case CombineHow.UP_RIGHT:
                                x = (int)(crItem.Width - addCurr.Width);
                                break;
                            case CombineHow.RIGHT:
                                x = (int)(crItem.Width - addCurr.Width);
                                y = (int)(crItem.Height - addCurr.Height) / 2;
                                break;
                            case CombineHow.BOTTOM_RIGHT:
                                x = (int)(crItem.Width - addCurr.Width);
                                y = (int)(crItem.Height - addCurr.Height);
                                break;
                            case CombineHow.BOTTOM:
                                x = (int)(crItem.Width - addCurr.Width) / 2;
                                y = (int)(crItem.Height - addCurr.Height);
                                break;
                            case CombineHow.BOTTOM_LEFT:
                                y = (int)(crItem.Height - addCurr.Height);
                                break;
                            case CombineHow.LEFT:
                                y = (int)(crItem.Height - addCurr.Height) / 2;
                                break;
                            default:
                                // Any value without a case here returns at once, without writing
                                // dst or an error message.
                                return Errors.UnsupportedOperation;
                            case CombineHow.UP_LEFT:
                                break;
                        }
                        if (ommitAlphaToggle)
                        {
                            crItem.Composite(addCurr, x, y, ImageMagick.CompositeOperator.SrcOver);
                        }
                        else
                        {
                            // With no transparency, both alpha channels are turned off and Copy
                            // replaces the covered rectangle with the overlay pixels outright.
                            crItem.Alpha(ImageMagick.AlphaOption.Off);
                            addCurr.Alpha(ImageMagick.AlphaOption.Off);
                            crItem.Composite(addCurr, x, y, ImageMagick.CompositeOperator.Copy);
                        }

                        ++n;
                        if(addImgCol.Count>n) 
                        {
                            addCurr = (ImageMagick.MagickImage)addImgCol[n];
                            first = true;
                        }
                    }

                    srcImgCol.Write(dst); //WRITE RESULT IMMIEDIATELLY!!!
                }
                catch (ImageMagick.MagickException ex)
                {
                    WriteException(dataExchangeFile, ex.Message);
                    return Errors.OperationException;
                }
                catch (Exception ex)
                {
                    WriteException(dataExchangeFile, ex.Message);
                    return Errors.OperationException;
                }
            }

            return Errors.OK;
        }

        /// <summary>
        /// Loads src as a single image and writes it to dst, so the change comes from the format
        /// Magick picks for the dst path. Load failure returns SourceFileLoadFail and write failure
        /// returns OperationException.
        /// </summary>
        private static Errors ConvertImage(string src, string dst, string dataExchangeFile)
        {
            ImageMagick.MagickImage imgPtr;
            try
            {
                imgPtr = new ImageMagick.MagickImage(src);
            }
            catch (ImageMagick.MagickException ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.SourceFileLoadFail;
            }
            catch (Exception ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.SourceFileLoadFail;
            }
            try
            {
                imgPtr.Write(dst);
            }
            catch (ImageMagick.MagickException ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }
            catch (Exception ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }

            return Errors.OK;
        }

        /// <summary>
        /// Resizes each frame of src to the requested size and writes all frames to dst. Parse and
        /// resize errors return OperationException. Write errors return FileSaveFail, which no
        /// other command returns.
        /// </summary>
        private static Errors ImageScale(string src, string dst, string width, string height, string dataExchangeFile)
        {
            ImageMagick.MagickImageCollection srcImgCol;
            try
            {
                srcImgCol = new ImageMagick.MagickImageCollection(src);
                foreach (ImageMagick.IMagickImage<byte> crItem in srcImgCol)
                {
                    int w = 0;
                    int h = 0;
                    if (width.Contains("%"))
                    {
                        string widthPercent = width.Replace("%", "");
                        // Percentages are read with invariant culture, so 12.5% works; 50% of a
                        // 640-wide frame gives 320.
                        w = (int)(double.Parse(widthPercent, System.Globalization.CultureInfo.InvariantCulture) * crItem.Width / 100.0);
                    }
                    else
                    {
                        // Plain values are read with int.Parse and used as exact pixel sizes.
                        w = int.Parse(width);
                    }

                    if (height.Contains("%"))
                    {
                        string heightPercent = height.Replace("%", "");
                        h = (int)(double.Parse(heightPercent, System.Globalization.CultureInfo.InvariantCulture) * crItem.Height / 100.0);
                    }
                    else
                    {
                        h = int.Parse(height);
                    }
                    ImageMagick.MagickGeometry geom = new ImageMagick.MagickGeometry((uint)w, (uint)h);
                    // The aspect ratio is ignored, so each frame becomes exactly w by h pixels.
                    geom.IgnoreAspectRatio = true;
                    crItem.Resize(geom);
                }
            }
            catch (ImageMagick.MagickException ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }
            catch (Exception ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }
            try
            {
                srcImgCol.Write(dst);
            }
            catch (ImageMagick.MagickException ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.FileSaveFail;
            }
            catch (Exception ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.FileSaveFail;
            }

            return Errors.OK;
        }

        /// <summary>
        /// Renders text as caption images with a transparent background, one per frame of src, and
        /// hands them to CombineImages as the overlay collection. This way caption n lands on frame
        /// n. Errors in measuring or rendering return OperationException, and a failure to load src
        /// returns SourceFileLoadFail.
        /// </summary>
        private static Errors ImageWriteText(string src, string dst, string text, string fontFamily, int fontSize, ImageMagick.FontWeight fontWeight, string fontColor, CombineHow combineHow, int transparency, string dataExchangeFile)
        {
            uint captionWidth = 0;
            uint captionHeight = 0;
            ImageMagick.Gravity gravity;

            // Fill modes have no Gravity counterpart, so their text is centred.
            if (combineHow == CombineHow.FILL_REPEAT || combineHow == CombineHow.FILL_STRETCH)
                gravity = ImageMagick.Gravity.Center;
            else
                gravity = (ImageMagick.Gravity)combineHow;

            // <ent__> in the argument becomes a line break in the caption.
            text = text.Replace("<ent__>", "\n");

            ImageMagick.MagickImageCollection captionImages = new ImageMagick.MagickImageCollection();
            ImageMagick.MagickImage addCaptionImg = null;
            if (combineHow == CombineHow.FILL_REPEAT || combineHow == CombineHow.FILL_STRETCH)
            {
                // Spaces are replaced with underscores only for this measuring pass; the caption
                // drawn later uses the original text.
                string label = text.Replace(' ', '_');

                ImageMagick.MagickReadSettings settings = new ImageMagick.MagickReadSettings
                {
                    FontPointsize = fontSize,
                    FontWeight = fontWeight,
                    Font = fontFamily,
                    TextGravity = gravity
                };
                try
                {
                    // Only the natural size of this caption is kept. It becomes the caption box
                    // for every frame, so stretch or tile then works on text-sized images.
                    ImageMagick.MagickImage tempCaptionImg = new ImageMagick.MagickImage(@"caption:" + label, settings);
                    captionWidth = tempCaptionImg.Width;
                    captionHeight = tempCaptionImg.Height;
                }
                catch (ImageMagick.MagickException ex)
                {
                    WriteException(dataExchangeFile, ex.Message);
                    return Errors.OperationException;
                }
                catch (Exception ex)
                {
                    WriteException(dataExchangeFile, ex.Message);
                    return Errors.OperationException;
                }
            }

            ImageMagick.MagickImageCollection bgImages;
            try
            {
                bgImages = new ImageMagick.MagickImageCollection(src);
            }
            catch (ImageMagick.MagickException ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.SourceFileLoadFail;
            }
            catch (Exception ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.SourceFileLoadFail;
            }
            foreach (ImageMagick.IMagickImage<byte> crItem in bgImages)
            {
                // Only R, G and B are taken from the colour, so any alpha in it is ignored.
                System.Drawing.Color winColor = ColorTranslator.FromHtml(fontColor);
                ImageMagick.MagickReadSettings settings = new ImageMagick.MagickReadSettings
                {

                    FillColor = ImageMagick.MagickColor.FromRgb(winColor.R,winColor.G,winColor.B),
                    FontPointsize = fontSize,
                    FontWeight = fontWeight,
                    Font = fontFamily,
                    TextGravity = gravity,
                    BackgroundColor = ImageMagick.MagickColors.Transparent,
                    Depth = 32,
                    Height = captionHeight != 0 ? captionHeight : crItem.Height,
                    Width = captionWidth != 0 ? captionWidth : crItem.Width,
                };
                try
                {
                    addCaptionImg = new ImageMagick.MagickImage(@"caption:" + text, settings);
                    captionImages.Add(addCaptionImg);
                }
                catch (ImageMagick.MagickException ex)
                {
                    WriteException(dataExchangeFile, ex.Message);
                    return Errors.OperationException;
                }
                catch (Exception ex)
                {
                    WriteException(dataExchangeFile, ex.Message);
                    return Errors.OperationException;
                }
            }
            try
            {
                // A transparency of 0 is raised to 1 so that CombineImages takes its alpha path
                // and keeps the transparent caption background. The divisor is then 100/99, about
                // 1.01, which leaves the text almost fully opaque.
                return Program.CombineImages(bgImages, captionImages, dst, combineHow, (transparency != 0) ? transparency : 1, dataExchangeFile);
            }
            catch (ImageMagick.MagickException ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }
            catch (Exception ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }
        }

        /// <summary>
        /// Creates a w by h image filled with colorHtml and writes it to dst. Both creation and
        /// write failures return OperationException.
        /// </summary>
        private static Errors CreateImage(string dst, int w, int h, string colorHtml, string dataExchangeFile)
        {
            ImageMagick.MagickImage imgPtr;
            try
            {
                imgPtr = new ImageMagick.MagickImage(new ImageMagick.MagickColor(colorHtml), (uint)w, (uint)h);
            }
            catch (ImageMagick.MagickException ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }
            catch (Exception ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }
            try
            {
                // The check is on the path text; a path containing .png anywhere is saved as
                // Png32, which has an alpha channel.
                if (dst.ToLower().Contains(".png"))
                {
                    imgPtr.Format = ImageMagick.MagickFormat.Png32;
                }
                else
                {
                    imgPtr.SetBitDepth(32);
                }
                imgPtr.Write(dst);
            }
            catch (ImageMagick.MagickException ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }
            catch (Exception ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }

            return Errors.OK;

        }

        /// <summary>
        /// Applies one change and writes the result. An angle above 0 takes priority over both
        /// flips, and with no angle and no flip the image is written unchanged.
        /// </summary>
        private static Errors RotateImage(string src, string dst, int angle, bool flipHorizontal, bool flipVertical, string dataExchangeFile)
        {
            ImageMagick.MagickImage imgPtr;
            try
            {
                imgPtr = new ImageMagick.MagickImage(src);
                if (angle > 0)
                {
                    // Rotation enlarges the canvas, for example about 141x141 for a 100x100 image
                    // at 45 degrees. The exposed corners are filled with this fully transparent
                    // colour.
                    imgPtr.BackgroundColor = new ImageMagick.MagickColor(0, 0, 0, 0);
                    imgPtr.Rotate(angle);
                }
                else if (flipHorizontal)
                    imgPtr.Flop();
                else if (flipVertical)
                    imgPtr.Flip();

            }
            catch (ImageMagick.MagickException ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }
            catch (Exception ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }
            try
            {
                imgPtr.Write(dst);
            }
            catch (ImageMagick.MagickException ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }
            catch (Exception ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }

            return Errors.OK;
        }

        /// <summary>
        /// The method name must be exactly AUTOLEVEL, AUTOGAMMA or NORMALIZE; any other value
        /// writes the image unchanged.
        /// </summary>
        private static Errors EnhanceImage(string src, string dst, string method, string dataExchangeFile)
        {
            ImageMagick.MagickImage imgPtr;
            try
            {
                imgPtr = new ImageMagick.MagickImage(src);
                if (method == "AUTOLEVEL")
                    imgPtr.AutoLevel();
                else if (method == "AUTOGAMMA")
                    imgPtr.AutoGamma();
                else if (method == "NORMALIZE")
                    imgPtr.Normalize();
            }
            catch (ImageMagick.MagickException ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }
            catch (Exception ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }
            try
            {
                imgPtr.Write(dst);
            }
            catch (ImageMagick.MagickException ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }
            catch (Exception ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }

            return Errors.OK;
        }
        private static Errors SetQualityImage(string src, string dst, int quality, string dataExchangeFile)
        {
            ImageMagick.MagickImage imgPtr;
            try
            {
                imgPtr = new ImageMagick.MagickImage(src);
                // Sets the compression quality that Magick applies when writing dst in a lossy
                // format such as JPEG.
                imgPtr.Quality = (uint)quality;
            }
            catch (ImageMagick.MagickException ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }
            catch (Exception ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }
            try
            {
                imgPtr.Write(dst);
            }
            catch (ImageMagick.MagickException ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }
            catch (Exception ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }

            return Errors.OK;
        }
        /// <summary>
        /// Cuts a w by h region whose top-left corner is at x,y and writes it to dst. For example,
        /// xPos 10, yPos 20, width 100 and height 50 keep a 100x50 region starting at 10,20. Width
        /// and height are parsed inside the try, so a non-numeric value returns OperationException
        /// with its message recorded.
        /// </summary>
        private static Errors ImageCrop(string src, string dst, int x, int y, string strW, string strH, string dataExchangeFile)
        {
            ImageMagick.MagickImage imgPtr;
            try
            {
                int w = int.Parse(strW);
                int h = int.Parse(strH);
                imgPtr = new ImageMagick.MagickImage(src);
                ImageMagick.MagickGeometry geom=new ImageMagick.MagickGeometry(x,y,(uint)w,(uint)h);
                geom.IgnoreAspectRatio=true;
                imgPtr.Crop(geom);
            }
            catch (ImageMagick.MagickException ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }
            catch (Exception ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }
            try
            {
                imgPtr.Write(dst);
            }
            catch (ImageMagick.MagickException ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }
            catch (Exception ex)
            {
                WriteException(dataExchangeFile, ex.Message);
                return Errors.OperationException;
            }

            return Errors.OK;
        }
    }
}
