/*
 * Forwards each enqueue call, with its format, arguments, categories and image unchanged, to every
 * queue in an internal list, in list order. The constructor copies the given sequence once, so the
 * set of targets is fixed afterwards. A null sequence gives an empty list, on which each enqueue
 * call does nothing. LoggingLevel is written to all targets but read from the first one only.
 */
using System.Collections.Generic;

namespace Logging
{
  public class MulticastLogQueue : ILogQueue
  {
    /// <summary>
    /// Filled only by the constructor; a queue listed twice receives each message twice.
    /// </summary>
    private List<ILogQueue> _logQueues;


    #region ILogQueue Members
    /// <summary>
    /// An exception thrown by one target ends the loop, so targets after it in the list do not get
    /// that message; every overload below loops the same way.
    /// </summary>
    public void EnqueueErrorMessage(string format, params object[] args)
    {
      foreach (ILogQueue logQueue in _logQueues)
      {
        logQueue.EnqueueErrorMessage(format, args);
      }
    }

    public void EnqueueWarningMessage(string format, params object[] args)
    {
      foreach (ILogQueue logQueue in _logQueues)
      {
        logQueue.EnqueueWarningMessage(format, args);
      }
    }

    public void EnqueueInfoMessage(string format, params object[] args)
    {
      foreach (ILogQueue logQueue in _logQueues)
      {
        logQueue.EnqueueInfoMessage(format, args);
      }
    }

    /// <summary>
    /// The category and image arrays are passed by reference, so all targets receive the same array
    /// instances rather than copies.
    /// </summary>
    public void EnqueueErrorMessage(string[] categories, string format, params object[] args)
    {
      foreach (ILogQueue logQueue in _logQueues)
      {
        logQueue.EnqueueErrorMessage(categories, format, args);
      }
    }
    public void EnqueueWarningMessage(string[] categories, string format, params object[] args)
    {
      foreach (ILogQueue logQueue in _logQueues)
      {
        logQueue.EnqueueWarningMessage(categories, format, args);
      }
    }
    public void EnqueueInfoMessage(string[] categories, string format, params object[] args)
    {
      foreach (ILogQueue logQueue in _logQueues)
      {
        logQueue.EnqueueInfoMessage(categories, format, args);
      }
    }

    public void EnqueueErrorMessage(byte[] image, string format, params object[] args)
    {
      foreach (ILogQueue logQueue in _logQueues)
      {
        logQueue.EnqueueErrorMessage(image, format, args);
      }
    }
    public void EnqueueWarningMessage(byte[] image, string format, params object[] args)
    {
      foreach (ILogQueue logQueue in _logQueues)
      {
        logQueue.EnqueueWarningMessage(image, format, args);
      }
    }
    public void EnqueueInfoMessage(byte[] image, string format, params object[] args)
    {
      foreach (ILogQueue logQueue in _logQueues)
      {
        logQueue.EnqueueInfoMessage(image, format, args);
      }
    }

    public void EnqueueErrorMessage(byte[] image, string[] categories, string format, params object[] args)
    {
      foreach (ILogQueue logQueue in _logQueues)
      {
        logQueue.EnqueueErrorMessage(image, categories, format, args);
      }
    }
    public void EnqueueWarningMessage(byte[] image, string[] categories, string format, params object[] args)
    {
      foreach (ILogQueue logQueue in _logQueues)
      {
        logQueue.EnqueueWarningMessage(image, categories, format, args);
      }
    }
    public void EnqueueInfoMessage(byte[] image, string[] categories, string format, params object[] args)
    {
      foreach (ILogQueue logQueue in _logQueues)
      {
        logQueue.EnqueueInfoMessage(image, categories, format, args);
      }
    }

    public void DebugEnqueueErrorMessage(string format, params object[] args) { }
    public void DebugEnqueueWarningMessage(string format, params object[] args) { }
    public void DebugEnqueueInfoMessage(string format, params object[] args) { }


    public LogMessageTag LoggingLevel
    {
      get
      {
        // Relies on the targets sharing one level, as the setter makes them; with no targets the
        // list indexer throws ArgumentOutOfRangeException.
        return _logQueues[0].LoggingLevel;
      }

      set
      {
        foreach (ILogQueue logQueue in _logQueues)
        {
          logQueue.LoggingLevel = value;
        }
      }
    }
    #endregion

    /// <summary>
    /// The List constructor copies the elements, so later changes to the caller's collection do not
    /// change the targets.
    /// </summary>
    public MulticastLogQueue(IEnumerable<ILogQueue> log_queues)
    {
      if (null != log_queues)
        _logQueues = new List<ILogQueue>(log_queues);
      else
        _logQueues = new List<ILogQueue>();
    }
  }
}
