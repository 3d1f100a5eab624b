/*
 * Collects the options for writing a video with SharpAvi: a codec list, the chosen codec's FourCC
 * and a quality value. The list starts with uncompressed and Motion JPEG entries. These are
 * followed by whatever MPEG-4 VCM codecs SharpAvi reports on this machine. The list is fixed at
 * construction because its setter is private.
 */
using SharpAvi;
using SharpAvi.Codecs;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;

namespace AlreDor.ViewModel
{
    public class VMVideoExport : VMMenuBase
    {
        /// <summary>
        /// No range is enforced here; the constructor starts the value at 100.
        /// </summary>
        int _Quality;
        public int Quality
        {
            get { return _Quality;   }
            set
            {
                if (_Quality != value) {
                    _Quality  = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(Quality)));
                }
            }
        }

        IEnumerable<CodecInfo> _AvailableCodecs;
        public IEnumerable<CodecInfo> AvailableCodecs
        {
            get { return _AvailableCodecs; }
            private set
            {
                if (Equals(_AvailableCodecs, value)) return;
                _AvailableCodecs = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(AvailableCodecs)));
            }
        }

        FourCC _Encoder;
        public FourCC Encoder
        {
            get { return _Encoder;   }
            set
            {
                if (_Encoder != value) {
                    _Encoder  = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(Encoder)));
                }
            }
        }

        public VMVideoExport() : base("Video Export")
        {
            var codecs = new List<CodecInfo>();
            codecs.Add(new CodecInfo(KnownFourCCs.Codecs.Uncompressed, "(none)"));
            codecs.Add(new CodecInfo(KnownFourCCs.Codecs.MotionJpeg, "Motion JPEG"));
            codecs.AddRange(Mpeg4VideoEncoderVcm.GetAvailableCodecs());
            AvailableCodecs = codecs;
            // Index 1 is the Motion JPEG entry because the two fixed entries are added first, so
            // it is the default whichever MPEG-4 codecs exist.
            Encoder = AvailableCodecs.ElementAt(1).Codec;

            Quality = 100;
        }
    }
}
