/*
 * Runs a delegate on the thread of a chosen WPF Dispatcher. Called on that thread, it runs the
 * delegate directly; otherwise it hands a call to itself to Dispatcher.Invoke, which blocks until
 * the delegate has run there. The parameterless constructor binds to the dispatcher of the thread
 * that constructs the object.
 */
using System.Windows.Threading;


namespace Zalvazo.Helpers
{
	class Threading
	{
        public delegate void ThreadSafeDelegate(object[] args);
        public delegate void ThreadSafeDelegateNoArgs();
		private delegate void MakeThreadSafeDelegate(ThreadSafeDelegate sender, object[] args);
		private delegate void MakeThreadSafeDelegateNoArgs(ThreadSafeDelegateNoArgs sender);

		Dispatcher DispatcherObject;
		private MakeThreadSafeDelegate MakeThreadSafeCallback;
		private MakeThreadSafeDelegateNoArgs MakeThreadSafeCallbackNoArgs;

		public Threading()
		{
			DispatcherObject = Dispatcher.CurrentDispatcher;
		}

		public Threading(Dispatcher dispatcherObject)
		{
			DispatcherObject = dispatcherObject;
		}

		public void MakeThreadSafe(ThreadSafeDelegate sender, object[] args)
		{
			if (MakeThreadSafeCallback == null)
			{
				// The cached callback points back to this same overload, so the dispatched call
				// re-enters it on the dispatcher thread, where CheckAccess passes and sender runs.
				MakeThreadSafeCallback = MakeThreadSafe;
			}

			if (!DispatcherObject.CheckAccess())
			{
				// The two array elements match MakeThreadSafeDelegate's parameters, sender then
				// args.
				DispatcherObject.Invoke(MakeThreadSafeCallback,
					   new object[] { sender, args });
			}
			else
			{
				sender(args);
			}
		}

		public void MakeThreadSafe(ThreadSafeDelegateNoArgs sender)
		{
			if (MakeThreadSafeCallbackNoArgs == null)
			{
				MakeThreadSafeCallbackNoArgs = MakeThreadSafe;
			}

			if (!DispatcherObject.CheckAccess())
			{
				DispatcherObject.Invoke(MakeThreadSafeCallbackNoArgs,
					   new object[] { sender });
			}
			else
			{
				sender();
			}
		}
    }
}
