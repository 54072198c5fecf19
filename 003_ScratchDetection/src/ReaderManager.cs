/*
 * Wraps a document-reader SDK: it finds connected scanners, starts the reader with logging, works
 * out the reader model from its hardware part number, and adjusts the reader's settings.
 * SDKInitialize must run first, because SDKGetImage's choice between returning one image and
 * stacking two depends on the model it records. After a read, SDKGetImage gets the image data and
 * hands it back as a Bitmap, or null when the SDK fails.
 */
using System;
using System.Drawing;
using MMM.Readers;
using MMM.Readers.FullPage;

namespace ScratchDetection
{
    class ReaderManager //Manages all interaction with the reader
    {
        public enum READER_MODEL
        {
            QS1000, AT9000, AT9000MK2, AT9000MK3, CR5400, AT10K, AT10Ki, AT10K550, QS2000, CR2000, KR2000, OTHER
        };
        /// <summary>
        /// Stays OTHER until SDKInitialize calls GetReaderModel, so SDKGetImage never stacks images
        /// before initialisation.
        /// </summary>
        private READER_MODEL prReaderModel = READER_MODEL.OTHER;
        public READER_MODEL SDKReaderModel { get { return prReaderModel; } }

        /// <summary>
        /// Compares the hardware part-number prefix against fixed lists with an exact ordinal-style
        /// CompareTo, so the first list that matches decides the model.
        /// </summary>
        private void GetReaderModel()
        {
            // Only the first seven characters of the part number are used, so every entry below
            // must be exactly seven characters to match.
            string lcbPartNumber = new string(MMM.Readers.Modules.Reader.GetHardwareConfig(false).puLCBPartNum, 0, 7);

            if (lcbPartNumber.CompareTo("FW00227") == 0 || lcbPartNumber.CompareTo("FW00258") == 0)
            {
                prReaderModel = READER_MODEL.QS1000;
                return;
            }
            else if (lcbPartNumber.CompareTo("FW00289") == 0)
            {
                prReaderModel = READER_MODEL.QS2000;
                return;
            }
            else if (lcbPartNumber.CompareTo("FW00302") == 0)
            {
                prReaderModel = READER_MODEL.CR2000;
                return;
            }
            else if (lcbPartNumber.CompareTo("FW00335") == 0)
            {
                prReaderModel = READER_MODEL.KR2000;
                return;
            }
            else if(lcbPartNumber.CompareTo("FW00221") == 0)
            {
                prReaderModel = READER_MODEL.AT9000;
                return;
            }
            else if (lcbPartNumber.CompareTo("FW00241") == 0 || lcbPartNumber.CompareTo("FW00295") == 0 || lcbPartNumber.CompareTo("FW00310") == 0)
            {
                prReaderModel = READER_MODEL.AT9000MK2;
                return;
            }
            else if (lcbPartNumber.CompareTo("FW00246") == 0)
            {
                prReaderModel = READER_MODEL.AT9000MK3;
                return;
            }
            else if (lcbPartNumber.CompareTo("FW00250") == 0 || lcbPartNumber.CompareTo("FW00291") == 0)
            {
                prReaderModel = READER_MODEL.CR5400;
                return;
            }
            else if (lcbPartNumber.CompareTo("FW00272") == 0 || lcbPartNumber.CompareTo("FW00285") == 0)
            {
                prReaderModel = READER_MODEL.AT10K;
                return;
            }
            else if (lcbPartNumber.CompareTo("FW00275") == 0 || lcbPartNumber.CompareTo("FW00319") == 0)
            {
                prReaderModel = READER_MODEL.AT10Ki;
                return;
            }
            else if (lcbPartNumber.CompareTo("FW00281") == 0 || lcbPartNumber.CompareTo("FW00286") == 0 || lcbPartNumber.CompareTo("FW00318") == 0)
            {
                prReaderModel = READER_MODEL.AT10K550;
                return;
            }
            // Any part number not listed falls back to OTHER, which SDKGetImage treats as a
            // single-image reader.
            prReaderModel = READER_MODEL.OTHER;
        }

        /// <summary>
        /// Runs in order: scanner discovery, logging, Initialise, model detection, then read,
        /// modify and write back the settings. It returns the first non-success status, so settings
        /// are never changed on a reader that failed to start.
        /// </summary>
        public ErrorCode SDKInitialize()
        {
            ErrorCode status = ErrorCode.Success;
            string[] readerSerialNumber = null;

            status = Reader.GetConnectedScanners(ref readerSerialNumber);
            if (readerSerialNumber[0] == "")
            {
                //Internal DocReader Error
                return ErrorCode.ErrorSdkFailure;
            }

            Reader.EnableLogging(true, 1, -1, "ScratchDetection.log");
            status = Reader.Initialise(null, null, null, null, true, false);
            if (status != ErrorCode.Success)
            {
                return status;
            }

            // Comes after Initialise because it queries the reader's hardware configuration.
            GetReaderModel();

            ReaderSettings settings;
            status = Reader.GetSettings(out settings);
            if (status != ErrorCode.Success)
            {
                return status;
            }

            // Settings are changed on a local copy passed by ref and take effect only once
            // UpdateSettings is called.
            SetSettings(ref settings);
            status = Reader.UpdateSettings(settings);
            return status;
        }

        /// <summary>
        /// Turns off ambient removal for the IR camera and asks for images as uncompressed bitmaps,
        /// which SDKGetImage relies on when it casts the returned objects to Bitmap.
        /// </summary>
        private void SetSettings(ref ReaderSettings aSettings)
        {
            aSettings.puCameraSettings.ir.puAmbientRemoval = MMM.Readers.Modules.Camera.AmbientRemovalMethod.Off;

            aSettings.puDataToSend.send = 4;
            aSettings.puDataToSend.imageFormat = ImageFormats.UncompressedBitmap;
        }

        /// <summary>
        /// For CR5400 readers it fetches a second image set and stacks it below the first,
        /// otherwise it returns the first image unchanged.
        /// </summary>
        public Bitmap SDKGetImage(ImageProcessing aImageProcessor)
        {
            ErrorCode status = ErrorCode.Success;
            object image = null;
            object transImage = null;

            status = Reader.GetData(DataType.Images, ref image);
            if (prReaderModel == READER_MODEL.CR5400)
            {
                if (status == ErrorCode.Success)
                {
                    status = Reader.GetData(DataType.Images2, ref transImage);
                    if (status == ErrorCode.Success)
                    {
                        // StackUnsafeBitmap itself returns null unless both images are 8bpp
                        // indexed, so this result can also be null.
                        image = aImageProcessor.StackUnsafeBitmap((Bitmap)image, (Bitmap)transImage);
                        return (Bitmap)image;
                    }
                }
            }
            else
            {
                if (status == ErrorCode.Success)
                {
                    return (Bitmap)image;
                }
            }

            // Reached when either GetData call fails.
            return null;
        }

        /// <summary>
        /// Passes the SDK status through unchanged.
        /// </summary>
        public ErrorCode SDKReadDocument()
        {
            return Reader.ReadDocument();
        }
    }
}
