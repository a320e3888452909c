using System;
namespace BrineNor.eDek.Signing
{
	internal class XAdESQualifyingPropertiesExeption : Exception
	{
		#region constructors

		/// <summary>
		/// Carries a message only; no constructor accepts an inner exception.
		/// </summary>
		public XAdESQualifyingPropertiesExeption(string reason) : base(reason)
		{
		}

		#endregion
	}
}
