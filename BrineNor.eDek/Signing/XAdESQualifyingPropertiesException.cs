/*
 * Exception type whose only data is the reason text, passed to Exception's constructor.
 */
using System;
namespace BrineNor.eDek.Signing
{
	internal class XAdESQualifyingPropertiesException : Exception
	{
		#region constructors

		public XAdESQualifyingPropertiesException(string reason) : base(reason)
		{
		}

		#endregion
	}
}
