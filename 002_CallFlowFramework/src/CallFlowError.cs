/*
 * An exception that carries an ErrorSource and keeps it across serialization.
 */
using System;
using System.Runtime.Serialization;

namespace CallFlowFramework
{
	[Serializable]
	public class CallFlowError : Exception
	{
		public ErrorSource ErrorSource
		{
			get;
			set;
		}

		public CallFlowError(string error_msg, ErrorSource error_source)
			: base(error_msg)
		{
			this.ErrorSource = error_source;
		}

		/// <summary>
		/// Adds ErrorSource under the key "ErrorSource", which the serialization constructor reads
		/// back.
		/// </summary>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("ErrorSource", ErrorSource, typeof(ErrorSource));
		}

		public CallFlowError(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			this.ErrorSource = (ErrorSource)info.GetValue("ErrorSource", typeof(ErrorSource));
		}
	}
}
