using System.Linq;

namespace CallFlowFramework.Media
{
    /// <summary>
    /// Supplementary class, which represents an output wave device
    /// </summary>
    public class OutputWaveDevice
    {
        /// <summary>The name of the output device</summary>
        public string Name { get; private set; }
        /// <summary>The sequential number of the output device starting from zero</summary>
        public int Num { get; private set; }

        /// <summary>
        /// Num is the zero-based device index used to select the output device.
        /// </summary>
        public OutputWaveDevice(string name, int num)
        {
            Name = name;
            Num = num;
        }
    }
}
