/*
 * A media sink that begins PESQ detection when StartDetecting is called and reports the computed
 * MOS both through an event and the PesqMos property.
 */
using System;

using BuildingBlocksForThreadedDesigns.General;

namespace RtpStack.Audio.MediaSinks
{
    // Mos value for P.862.2
    public interface PESQSinkBase: IMediaSink
    {
        event EventHandler<ValueEventArgs<double>> PesqMosCalculated;
        double PesqMos { get;}

        void StartDetecting();
    }
}
