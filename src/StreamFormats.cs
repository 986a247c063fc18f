/*
 * Holds fixed lists of audio and video stream format names, sorted once in the static constructor,
 * and answers by binary search whether a name appears in either list. MetadataProvider.AddStream
 * uses these checks to file each stream.
 */
using System;
namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Known audio and video stream formats, used to tell audio streams from video streams.
    /// </summary>
    internal static class StreamFormats
    {
        private static string[] audioFormats;

        private static string[] videoFormats;

        static StreamFormats()
        {
            audioFormats = new string[] { "AAC", "AC3", "ACELP", "ADPCM", "ALAC", "ALAW", "AMR", "AMR-WB",
                                       "DRA", "FLAC", "ENCA", "EVRC", "G719", "G726", "GSM0610", "HDA", "HDA_HD", "HDA_HD_Lossless", "LPCM", "MIDI", "MLP",
                                       "MONKEYSAUDIO", "MPEG", "MPEG1_L1", "MPEG1_L2", "MPEG1_L3","MPEG25_L1", "MPEG25_L2", "MPEG25_L3","MPEG2_L1", "MPEG2_L2",
                                       "MPEG2_L3", "MPEG4_ALS", "MPEG_L3", "MULAW", "NSLA", "PCM", "QCELP", "QCLEP", "QDM1", "QDM2",
                                       "SDDS", "SLS", "SMV", "TRUESPEECH", "VORBIS", "WMA", "WMA_LL", "WMA_VOICE9", "UNKNOWN"};

            videoFormats = new string[] { "DVSD", "APPLE_RLE", "ROADPIZZA", "AVCP", "CINEFORM_HD", "CINEPAK", "DIRAC", "DIVX", "DVCPRO_HD",
                                        "ENCV", "FFV1", "FLIC", "HuffYUV", "INTEL_INDEO", "MATROX_105", "MJPEG", "MPEG1", "MPEG2", "MPEG4_H261",
                                        "MPEG4_H263", "MPEG4_H264", "MPEG4_P2", "MPEGH_H265", "MS_RLE", "MS_VIDEO1",
                                        "SHEER", "SMV_JPEG", "SVQ1", "SVQ3", "THEORA", "UNCOMPRESSED", "VC1", "VOODDO_UNCOMPRESSED", "VP6", "VP8", "VP9", 
                                        "WMV", "WMV3AP", "XVID" };


            // Binary search needs each array in the default comparer's order, and the entries are
            // written out of order ("FLAC" comes before "ENCA"), so both sorts must run before any
            // lookup.
            Array.Sort(audioFormats);
            Array.Sort(videoFormats);
        }
        public static bool IsAudioStream(string format)
        {
            // A non-negative index means an exact match, so "aac", or "AAC" with a trailing space,
            // is not found.
            return Array.BinarySearch<string>(audioFormats, format) >= 0;
        }

        public static bool IsVideoStream(string format)
        {
            return Array.BinarySearch<string>(videoFormats, format) >= 0;
        }
    }
}
