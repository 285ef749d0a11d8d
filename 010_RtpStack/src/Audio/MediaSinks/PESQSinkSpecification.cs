/*
 * Holds the settings for a PESQ sink and builds one on request through CreateSink, choosing
 * between two sink kinds by a flag given to the constructor.
 */
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.General;

namespace RtpStack.Audio.MediaSinks
{
    public class PESQSinkSpecification : IMediaSinkSpecification
    {
        string _etalonFileName;
        bool _preliminaryEtalonSearching;
        double _detectThresholdCoef;           
        int _preliminarySearchFragmentLen;
        IDispatcher _dispatcher;

        public IMediaSink CreateSink()
        {
            // With searching on, the sink records a fixed 20-second buffer and locates the etalon
            // in it by cross-correlation; that sink throws if the etalon is longer than its
            // buffer. Without searching, the threshold and fragment length are not passed on.
            if (_preliminaryEtalonSearching)
            {
                return new PESQSink_linear_buffer(_etalonFileName, _dispatcher, signal_len_sec: 20, detect_threshold_coef: _detectThresholdCoef, 
                    preliminary_search_fragment_len: _preliminarySearchFragmentLen);
            }
            else
            {
                return new PESQSink_without_corr(_etalonFileName, _dispatcher);
            }
        }

        public PESQSinkSpecification(IDispatcher dispatcher, string etalon_file_name, bool preliminary_etalon_searching,
            double detect_threshold_coef = 0.55, int preliminary_search_fragment_len = 4000)
        {
            _etalonFileName = etalon_file_name;
            _preliminaryEtalonSearching = preliminary_etalon_searching;
            _detectThresholdCoef = detect_threshold_coef;
            _preliminarySearchFragmentLen = preliminary_search_fragment_len;
            _dispatcher = dispatcher;
        }
    }
}
