/*
 * Plain public fields with no logic: seven 50-slot arrays allocated with each instance, alongside
 * counts, a crude delay estimate with its confidence, two MOS values and a condition number.
 */
namespace PESQ
{
	public class ERROR_INFO
	{
		public int[] UttSearch_Start = new int[50];
		public int[] UttSearch_End = new int[50];
		public int[] Utt_DelayEst = new int[50];
		public int[] Utt_Delay = new int[50];
		public float[] Utt_DelayConf = new float[50];
		public int[] Utt_Start = new int[50];
		public int[] Utt_End = new int[50];
		public int Nutterances;
		public int Largest_uttsize;
		public int Nsurf_samples;
		public int Crude_DelayEst;
		public float Crude_DelayConf;
		public float pesq_mos;
		public float subj_mos;
		public int cond_nr;
	}
}
