// Stand-in for Emgu.CV's CascadeClassifier and FaceDetectorYN: face detectors loaded from model
// files, handed on to OpenCvSharp's objdetect module.
using System;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Emgu.CV
{
    public class CascadeClassifier : IDisposable
    {
        private readonly OpenCvSharp.CascadeClassifier _inner;

        static CascadeClassifier() => NativeLoader.EnsureLoaded();

        public CascadeClassifier(string fileName)
        {
            _inner = new OpenCvSharp.CascadeClassifier();
            if (!_inner.Load(fileName))
            {
                _inner.Dispose();
                throw new ArgumentException("The cascade could not be read: " + fileName);
            }
        }

        public Rectangle[] DetectMultiScale(Mat image, double scaleFactor, int minNeighbors, Size minSize) =>
            _inner.DetectMultiScale(image.Inner, scaleFactor, minNeighbors, 0, new OpenCvSharp.Size(minSize.Width, minSize.Height))
                .Select(r => new Rectangle(r.X, r.Y, r.Width, r.Height))
                .ToArray();

        public void Dispose() => _inner.Dispose();
    }

    /// <summary>
    /// YuNet face detector. OpenCvSharp has no input-size setter, so a new input size re-creates the
    /// native detector with the same model and thresholds.
    /// </summary>
    public class FaceDetectorYN : IDisposable
    {
        private readonly string _model;
        private readonly string _config;
        private readonly float _scoreThreshold;
        private readonly float _nmsThreshold;
        private readonly int _topK;
        private OpenCvSharp.FaceDetectorYN _inner;
        private Size _inputSize;

        static FaceDetectorYN() => NativeLoader.EnsureLoaded();

        public FaceDetectorYN(string model, string config, Size inputSize, float scoreThreshold, float nmsThreshold, int topK)
        {
            if (!File.Exists(model))
            {
                throw new FileNotFoundException("The face model is missing", model);
            }
            (_model, _config, _scoreThreshold, _nmsThreshold, _topK) = (model, config, scoreThreshold, nmsThreshold, topK);
            InputSize = inputSize;
        }

        public Size InputSize
        {
            get => _inputSize;
            set
            {
                _inner?.Dispose();
                _inner = OpenCvSharp.FaceDetectorYN.Create(
                    _model, _config, new OpenCvSharp.Size(value.Width, value.Height), _scoreThreshold, _nmsThreshold, _topK,
                    OpenCvSharp.Dnn.Backend.OPENCV, OpenCvSharp.Dnn.Target.CPU);
                _inputSize = value;
            }
        }

        /// <summary>One row per face: box, five landmarks, score; returns the native status (non-zero on success).</summary>
        public int Detect(Mat image, Mat faces) => _inner.Detect(image.Inner, faces.Inner);

        public void Dispose() => _inner?.Dispose();
    }
}
