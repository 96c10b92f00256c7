using System;

namespace lanraVik.Api
{
	/// <summary>
	/// The arguments of a request to resolve a child package resource URI.
	/// </summary>
	public class ResolveResourceUriEventArgs : EventArgs
	{
		public ResolveResourceUriEventArgs(string resourceUri)
		{
			this.ResourceUri = resourceUri;
		}

		/// <summary>
		/// The child package resource URI to resolve.
		/// </summary>
		public string ResourceUri { get; private set; }
	}
}
