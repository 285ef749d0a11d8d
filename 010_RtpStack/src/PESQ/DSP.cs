using System;
namespace PESQ
{
	/// <summary>
	/// FFT, correlation and IIR filter helpers. FFT tables are cached per size in the instance, so
	/// concurrent calls with different sizes would rebuild them under each other.
	/// </summary>
	public class DSP
	{
		
		public const double TWOPI = 6.283185307179586;
		private int FFTSwapInitialised;
		private int FFTLog2N;
		private int[] FFTButter;
		private int[] FFTBitSwap;
		private float[] FFTPhi;
		
		/// <summary>
		/// Smallest power of two not below X, valid for X up to 2^30. X &lt;= 1 gives 1; 300 gives
		/// 512.
		/// </summary>
		public int nextpow2(int X)
		{
			int Y = 1;
			while (Y < System.Int32.MaxValue && Y < X)
			{
				Y <<= 1;
			}
			return Y;
		}
		
		/// <summary>
		/// For X &lt;= 1 this is true only when X is 1.
		/// </summary>
		public bool ispow2(int X)
		{
			int Y = 1;
			while (Y < System.Int32.MaxValue && Y < X)
			{
				Y <<= 1;
			}
			return (Y == X);
		}
		
		/// <summary>
		/// Rounds to the nearest integer, so 1000 gives 10.
		/// </summary>
		public int intlog2(int X)
		{
			return (int) System.Math.Floor(System.Math.Log(X) / System.Math.Log(2) + 0.5);
		}
		
		/// <summary>
		/// Builds twiddle and butterfly tables for N. A size that is not a power of two is built
		/// but not cached, so it is rebuilt on every call.
		/// </summary>
		public void  FFTInit(int N)
		{
			if (FFTSwapInitialised != N && FFTSwapInitialised != 0)
			{
				FFTFree();
			}
			if (FFTSwapInitialised == N)
			{
				return ;
			}
			
			int Nt = N;							// Step through bits in N
			FFTLog2N = 0;
			while (Nt > 1)
			{
				FFTLog2N++;
				Nt >>= 1;
			}
			Nt = 1;
			Nt <<= FFTLog2N;
			if (N == Nt)
			{
				FFTSwapInitialised = N;
			}
			// The tables are allocated for N itself. A non power of two leaves part of the
			// butterfly table unfilled.
			FFTButter = new int[N >> 1];
			FFTBitSwap = new int[N];
			// Interleaved cos and sin pairs for angles 2*pi*i/N, i < N/2.
			FFTPhi = new float[2 * (N >> 1)]; // cos and sin factors for FFT algorithm
			
			int Np, i, j;
			float Arg;
			i = 0;
			Np = 0;
			while (i < (N >> 1))
			{
				Arg = (float) (TWOPI * i) / N;
				FFTPhi[Np++] = (float) System.Math.Cos(Arg);
				FFTPhi[Np++] = (float) System.Math.Sin(Arg);
				i++;
			}
			// Bit-reversed order of 0..N/2-1. N = 8 gives 0, 2, 1, 3.
			FFTButter[0] = 0;
			Nt = 1;
			i = N >> 2;
			while (i >= 1)
			{
				for (j = 0; j < Nt; j++)
				{
					FFTButter[j + Nt] = FFTButter[j] + i;
				}
				Nt <<= 1;
				i >>= 1;
			}
		}
		
		public void  FFTFree()
		{
			FFTSwapInitialised = 0;
		}
		
		/// <summary>
		/// In-place, unnormalised complex FFT. x holds N interleaved re/im pairs (2N floats), and N
		/// must be a power of two.
		/// </summary>
		public void  FFT(float[] x, int N)
		{
			int Move, pos, i, j, k, posLower, posHigher;
			int M2 = N >> 1;
			if (N <= 1)
				return ;
			
			FFTInit(N); // Ensure that swap indexes for this N are computed
			
			Move = 1;
			while (Move < N)
			{
				int p;
				int p1;
				p = 0;
				p1 = M2 << 1;
				for (j = 0; j < Move; j++)
				{
					k = FFTButter[j] << 1;
					float wr, wi, t1, t2;
					float wrRef;
					float wiRef;
					wr = wrRef = FFTPhi[k];
					wi = wiRef = FFTPhi[k + 1];
					for (i = 0; i < M2; i++)
					{
						t1 = x[p];
						t2 = x[p + 1];
						float x1 = x[p1];
						float x2 = x[p1 + 1];
						
						x[p++] = t1 + ((wr * x1) + (wiRef * x2));
						x[p++] = t2 - ((wiRef * x1) - (wr * x2));
						x[p1++] = t1 - ((wr * x1) + (wiRef * x2));
						x[p1++] = t2 + ((wiRef * x1) - (wr * x2));
					}
					p = p1;
					p1 = p + (M2 << 1);
				}
				Move <<= 1;
				M2 >>= 1;
			}
			// Expands the N/2 reversal to N points: entry b gives 2b, and its upper partner gives
			// 2b+1.
			k = N >> 1;
			for (j = 0; j < k; j++)
			{
				FFTBitSwap[j] = FFTButter[j] << 1;
				FFTBitSwap[j + k] = 1 + FFTBitSwap[j];
			}
			for (j = 0; j < N; j++)
			{
				// Marking the partner as already placed makes each pair swap once.
				if ((i = FFTBitSwap[j]) != j)
				{
					FFTBitSwap[i] = i;
					posLower = j << 1;
					posHigher = i << 1;
					float temp;
					temp = x[posLower];
					x[posLower++] = x[posHigher];
					x[posHigher++] = temp;
					temp = x[posLower];
					x[posLower] = x[posHigher];
					x[posHigher] = temp;
				}
			}
		}
		
		/// <summary>
		/// Same structure with opposite twiddle signs, then scaled by 1/N so IFFT(FFT(x)) returns
		/// x.
		/// </summary>
		public void  IFFT(float[] x, int N)
		{
			int Move, pos, i, j, k, posLower, posHigher;
			int M2 = N >> 1;
			if (N <= 1)
				return ;
			
			FFTInit(N);
			
			Move = 1;
			while (Move < N)
			{
				int p;
				int p1;
				p = 0;
				p1 = M2 << 1;
				for (j = 0; j < Move; j++)
				{
					k = FFTButter[j] << 1;
					float wr, wi, t1, t2;
					float wrRef;
					float wiRef;
					wr = wrRef = FFTPhi[k];
					wi = wiRef = FFTPhi[k + 1];
					for (i = 0; i < M2; i++)
					{
						t1 = x[p];
						t2 = x[p + 1];
						float x1 = x[p1];
						float x2 = x[p1 + 1];
						
						x[p++] = t1 + ((wr * x1) - (wiRef * x2));
						x[p++] = t2 + ((wiRef * x1) + (wr * x2));
						x[p1++] = t1 - ((wr * x1) - (wiRef * x2));
						x[p1++] = t2 - ((wiRef * x1) + (wr * x2));
					}
					p = p1;
					p1 = p + (M2 << 1);
				}
				Move <<= 1;
				M2 >>= 1;
			}
			k = N >> 1;
			for (j = 0; j < k; j++)
			{
				FFTBitSwap[j] = FFTButter[j] << 1;
				FFTBitSwap[j + k] = 1 + FFTBitSwap[j];
			}
			for (j = 0; j < N; j++)
			{
				if ((i = FFTBitSwap[j]) != j)
				{
					FFTBitSwap[i] = i;
					posLower = j << 1;
					posHigher = i << 1;
					float temp;
					temp = x[posLower];
					x[posLower++] = x[posHigher];
					x[posHigher++] = temp;
					temp = x[posLower];
					x[posLower] = x[posHigher];
					x[posHigher] = temp;
				}
			}
			k = N << 1;
			for (j = 0; j < k; j++)
			{
				x[j] /= N;
			}
		}
		
		/// <summary>
		/// Transforms N real samples starting at pos. N/2+1 complex bins are written back from pos,
		/// so x needs N+2 slots there.
		/// </summary>
		public void  RealFFT(float[] x, int pos, int N)
		{
			float[] xc = new float[2 * N];
			for (int i = 0; i < N; i++)
			{
				xc[2 * i] = x[i + pos];
				xc[2 * i + 1] = 0;
			}
			FFT(xc, N);
			for (int i = 0; i <= N / 2; i++)
			{
				x[2 * i + pos] = xc[2 * i];
				x[2 * i + 1 + pos] = xc[2 * i + 1];
			}
			return ;
		}
		
		/// <summary>
		/// Rebuilds the full spectrum from N/2+1 bins by conjugate symmetry. The real part of the
		/// result lands in x[0..N-1].
		/// </summary>
		public void  RealIFFT(float[] x, int N)
		{
			float[] xc = new float[2 * N];
			for (int i = 0; i <= N / 2; i++)
			{
				xc[2 * i] = x[2 * i];
				xc[2 * i + 1] = x[2 * i + 1];
			}
			for (int i = N / 2 + 1; i < N; i++)
			{
				int i2 = N - i;
				xc[2 * i] = x[2 * i2];
				xc[2 * i + 1] = - x[2 * i2 + 1];
			}
			IFFT(xc, N);
			for (int i = 0; i < N; i++)
			{
				x[i] = xc[2 * i];
			}
			return ;
		}
		
		/// <summary>
		/// Cross-correlation as convolution of reversed x1 with x2. A transform length of 2*NFFT
		/// &gt;= n1+n2-1 keeps it from wrapping. n1 = n2 = 300 gives NFFT 512, transform 1024, 599
		/// outputs.
		/// </summary>
		public int FFTNXCorr(float[] x1, int x1_pos, int n1, float[] x2, int x2_pos, int n2, float[] y)
		{
			float Re, Im;
			int NFFT = nextpow2(System.Math.Max(n1, n2));
			// The 2 extra floats hold the Nyquist bin written by RealFFT.
			float[] X1FFT = new float[2 * NFFT + 2];
			float[] X2FFT = new float[2 * NFFT + 2];
			if (n1 > 1)
			{
				int X1pos = 0;
				for (int i = n1 - 1; i >= 0; i--)
				{
					X1FFT[i] = x1[x1_pos + X1pos];
					X1pos = X1pos + 1;
				}
			}
			for (int i = n1; i < 2 * NFFT; i++)
				X1FFT[i] = 0;
			
			RealFFT(X1FFT, 0, 2 * NFFT);
			
			for (int i = 0; i < n2; i++)
				X2FFT[i] = x2[x2_pos + i];
			for (int i = n2; i < 2 * NFFT; i++)
				X2FFT[i] = 0;
			
			RealFFT(X2FFT, 0, 2 * NFFT);
			// Multiplies bins 0..NFFT, which is half of the 2*NFFT transform plus one.
			for (int i = 0; i <= NFFT; i++)
			{
				int p = i << 1;
				Re = X1FFT[p];
				Im = X1FFT[1 + p];
				X1FFT[p] = Re * X2FFT[p] - Im * X2FFT[1 + p];
				X1FFT[1 + p] = Re * X2FFT[1 + p] + Im * X2FFT[p];
			}
			// Get the output signal
			RealIFFT(X1FFT, 2 * NFFT);
			int Nx = n1 + n2 - 1;
			for (int i = 0; i < Nx; i++)
				y[i] = X1FFT[i];
			return Nx;
		}
		
		/// <summary>
		/// Direct form II: w = x - a1*z1 - a2*z2, then y = b0*w + b1*z1 + b2*z2, with the leading
		/// denominator coefficient taken as 1. With null tz the state starts at zero and is
		/// discarded.
		/// </summary>
		public void  IIRsos(float[] x, int Nx, float b0, float b1, float b2, float a1, float a2, float[] tz, int z_i)
		{
			/*IIRSOS Second order IIR digital filter.
			*	IIRSOS(X, N, b0, b1, b2, a1, a2, TZ)
			*		Filters the signal X of length N with the recursive filter whose coefficients are b0, b1, b2, a1 and a2, and initial and final conditions
			*	are given in TZ which is 2 long. Input X is overwritten by output Y.
			*
			*	See also FILTER, FILTFILT.
			*/
			float tmp;
			
			float z1 = tz != null?tz[z_i]:0;
			float z2 = tz != null?tz[z_i + 1]:0;
			
			int i = 0;
			if ((a1 == 0) && (a2 == 0))
			{
				if ((b1 == 0) && (b2 == 0))
				{
					// b0 == 1 with all other coefficients zero leaves x untouched.
					if (b0 != 1)
					{
						while (Nx > 0)
						{
							Nx--;
							x[i] = b0 * x[i];
							i++;
						}
					}
				}
				else
				{
					// Without feedback, z1 and z2 hold past inputs rather than w.
					while (Nx > 0)
					{
						Nx--;
						tmp = x[i];
						x[i++] = b0 * tmp + b1 * z1 + b2 * z2;
						z2 = z1;
						z1 = tmp;
					}
				}
			}
			else
			{
				if ((b1 == 0) && (b2 == 0))
				{
					if (b0 == 1)
					{
						while (Nx > 0)
						{
							Nx--;
							tmp = x[i] - a1 * z1 - a2 * z2;
							x[i++] = tmp;
							z2 = z1;
							z1 = tmp;
						}
					}
					else
					{
						while (Nx > 0)
						{
							Nx--;
							tmp = x[i] - a1 * z1 - a2 * z2;
							x[i++] = b0 * tmp;
							z2 = z1;
							z1 = tmp;
						}
					}
				}
				else
				{
					while (Nx > 0)
					{
						Nx--;
						tmp = x[i] - a1 * z1 - a2 * z2;
						x[i++] = b0 * tmp + b1 * z1 + b2 * z2;
						z2 = z1;
						z1 = tmp;
					}
				}
			}
			if (tz != null)
			{
				tz[z_i] = z1;
				tz[z_i + 1] = z2;
			}
		}
		
		/// <summary>
		/// Each 5-value group of h is passed to IIRsos as b0, b1, b2, a1, a2. z needs 2 * Nsos
		/// entries, or null.
		/// </summary>
		public void  IIRFilt(float[] h, int Nsos, float[] z, float[] x, int Nx, float[] y)
		{
			/*IIRFILT IIR filter cascade exploiting second order sections (ss).
			*	IIRFILT(h, Nsos, z, x, Nx, y)
			*
			*	Where h is a filter matrix containing the second order sections in
			*	the rows [ b0, b1, b2, a0, a1 ] with b0 assumed equal 1, and
			*	x(Nx) is the input vector to get filtered forming the output y(Nx),
			*	and z = [ z1; z2 ] are initial conditions (and final ones if desired).
			*
			*	See also FILT, IIRSOS.
			*/
			
			// Initialise the output signal
			if (y == null)
			{
				// A null y filters x in place.
				y = x;
			}
			else
			{
				for (int i = 0; i < Nx; i++)
					y[i] = x[i];
			}
			
			int iz, ih;
			iz = 0;
			ih = 0;
			
			// Cascade of second order filter sections.
			for (int i = 0; i < Nsos; i++, iz += 2, ih += 5)
			{
				// Every section runs over the whole signal before the next one, with its own pair
				// of state values.
				IIRsos(y, Nx, h[ih], h[1 + ih], h[2 + ih], h[3 + ih], h[4 + ih], z, iz);
			}
		}
	}
}
