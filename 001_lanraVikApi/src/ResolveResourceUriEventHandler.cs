namespace lanraVik.Api
{
	/// <summary>
	/// An event handler to resolve child package resource URI.
	/// </summary>
	public delegate string ResolveResourceUriEventHandler(object sender, ResolveResourceUriEventArgs args);	
}
