using System;

namespace ThumbViewer.ViewModels
{
	/// <summary>
	/// A page of the operations window: its kind, and the request to run it on the current tab.
	/// </summary>
	interface IOperate
	{
		OperateKind Kind { get; }
		event Action ExecuteRequest;
	}
}
