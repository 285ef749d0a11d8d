namespace PESQ
{
    /// <summary>
    /// Plain data holder for one signal; arrays are allocated by the code that fills them, so any
    /// of them may be null.
    /// </summary>
    public class SIGNAL_INFO
    {
	    public char[] path_name;								//Signal path
	    public char[] file_name;								//Signal name
	    public int Nsamples;							//Number of samples
	    public int apply_swap;							//Swap bytes to assure signal endian right
	    public float[] data;						//Voice signal with filter applied
        public float[] VAD;							//Voice activation detection
        public float[] logVAD;							//Log Voice activation detection
    }
}
