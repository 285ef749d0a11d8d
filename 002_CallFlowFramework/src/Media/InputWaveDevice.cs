using System.Linq;

namespace CallFlowFramework.Media
{
    /// <summary>
    /// Supplementary class, which represents an input wave device
    /// </summary>
    public class InputWaveDevice
    {
        /// <summary>The name of the input device</summary>
        public string Name { get; private set; }
        /// <summary>The sequential number of the input device starting from zero</summary>
        public int Num { get; private set; }

        /// <summary>
        /// Num is the zero-based device index used to select the input device.
        /// </summary>
        public InputWaveDevice(string name, int num)
        {
            Name = name;
            Num = num;
        }
    }
}
