using System.Linq;

namespace Misaro.BlackBoxCommunication
{
	/// <summary>
	/// Value of checking for the status from DesignToolServer.
	/// </summary>
	public enum DTCheckValue
	{
		/// <summary>DesignToolServer is running.</summary>
		Ok,
		/// <summary>DesignToolServer occurs some exceptions.</summary>
		NotGood,
		/// <summary>No DesignToolServer it's starting nor its stopping</summary>
		NotAvailable
	}

	/// <summary>
	/// A separate type from DTCheckValue. NotAvailable is 2 there and 4 here, so do not cast
	/// between them.
	/// </summary>
	public enum DesignToolServerState
	{
		/// <summary>サーバーは動作していません。</summary>
		NotRunning,
		/// <summary>サーバーが起動しております。</summary>
		Starting,
		/// <summary>サーバーが動作しております。</summary>
		Running,
		/// <summary>サーバーが終了しております。</summary>
		Stopping,
		/// <summary>状態は不明です。</summary>
		NotAvailable
	}
}
