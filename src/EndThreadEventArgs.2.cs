namespace Software_Spot_Monitor
{
	public enum ThreadResult { Success, Fail };

	/// <summary>
	/// Handlers receive the EndThreadEventArgs built when background work finishes.
	/// </summary>
	public delegate void EndThreadEventHandler(object sender, EndThreadEventArgs e);
}
