/*
 * Passes ProcessInfo's change notifications on to whoever shows the list: HiddenChangeNotify and
 * VisibleChangeNotify raise HiddenChange and VisibleChange with the sender, where there is a handler.
 */
using System;

namespace BravaLor.Sleuth
{
	/// <summary>
	/// The one shared notifier of hidden and visible program changes.
	/// </summary>
	public class DelegateHandler
	{
		private DelegateHandler()
		{
		}

		public static DelegateHandler Instance
		{
			get { return _instance; }
		}

		public event HiddenChangeDelegate HiddenChange;
		public event VisibleChangeDelegate VisibleChange;

		public void HiddenChangeNotify(object sender)
		{
			HiddenChangeDelegate handler = HiddenChange;
			if (null != handler)
			{
				handler(sender);
			}
		}

		public void VisibleChangeNotify(object sender)
		{
			VisibleChangeDelegate handler = VisibleChange;
			if (null != handler)
			{
				handler(sender);
			}
		}

		private static DelegateHandler _instance = new DelegateHandler();
	}
}
