/*
 * Carries one named metric value and the name of the node that reported it; ToString shows only
 * key and value, as in "jitter: 0.5".
 */
namespace CallFlowFramework
{
  using System;

  [Serializable]
  public class MetricEventArgs : EventArgs
  {
    public string Key { get; private set; }

    public double Value { get; private set; }

    public string NodeName { get; private set; }

    public override string ToString()
    {
      return string.Format("{0}: {1}", Key, Value); 
    }

    public MetricEventArgs(string key, double value, string node_name)
    {
      Key = key;
      Value = value;
      NodeName = node_name;
    }
  }
}
