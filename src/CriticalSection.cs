/*
 * Wraps a Win32 critical section held in a struct field, set up by either constructor and deleted
 * once by Close, Dispose or the finalizer. The _init flag guards every call, so once the section
 * is deleted Enter and Leave do nothing and TryEnter returns false. It also stops a second close
 * from deleting the section again. The read-only properties return the struct's current fields.
 */
using System;

namespace PowerTool
{
	internal class CriticalSection : IDisposable
	{
		/// <summary>
		/// Passed by ref to every Win32 call, so the native functions work on this field in place.
		/// </summary>
		private Win32.CRITICAL_SECTION _cs;

		private bool _init = false;

		public int LockCount
		{
			get
			{
				return this._cs.LockCount;
			}
		}

		public System.IntPtr LockSemaphore
		{
			get
			{
				return this._cs.LockSemaphore;
			}
		}

		public System.IntPtr OwningThread
		{
			get
			{
				return this._cs.OwningThread;
			}
		}

		public int RecursionCount
		{
			get
			{
				return this._cs.RecursionCount;
			}
		}

		public uint SpinCount
		{
			get
			{
				return this._cs.SpinCount;
			}
		}

		public CriticalSection()
		{
			if (!this._init)
			{
				Win32.InitializeCriticalSection(out this._cs);
				this._init = true;
			}
		}

		public CriticalSection(uint spinCount)
		{
			if (!this._init)
			{
				Win32.InitializeCriticalSectionAndSpinCount(out this._cs, spinCount);
				this._init = true;
			}
		}

		~CriticalSection()
		{
			this.Dispose(false);
		}

		public void Close()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		public void Dispose()
		{
			this.Close();
		}

		private void Dispose(bool disposing)
		{
			if (this._init)
			{
				Win32.DeleteCriticalSection(ref this._cs);
				this._init = false;
			}
		}

		public void Enter()
		{
			if (this._init)
			{
				Win32.EnterCriticalSection(ref this._cs);
			}
		}

		public void Leave()
		{
			if (this._init)
			{
				Win32.LeaveCriticalSection(ref this._cs);
			}
		}

		public bool TryEnter()
		{
			return (this._init ? Win32.TryEnterCriticalSection(ref this._cs) : false);
		}
	}
}
