namespace PrintShopServer.PrintShopWeb
{
	/// <summary>
	/// How an action ends, sent to PrintShop Web as its status id, so the values are those of the
	/// matching ActionStatus members.
	/// </summary>
	public enum FinishReason : int
	{
		Cancel = ActionStatus.Cancelled,
		Ok = ActionStatus.Finished,
		Error = ActionStatus.Error,
	}
}
