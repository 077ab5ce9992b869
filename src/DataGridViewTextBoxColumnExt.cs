/*
 * Keeps a grid text column's visibility pinned to VisibleExt. A Visible assignment that differs
 * from it starts a thread that waits 20 ms and then posts back to the captured synchronization
 * context, which sets Visible to VisibleExt again. A Disposed handler and flag, guarded by a lock
 * shared by all instances, stop a pending restore from touching a disposed column.
 */
using System;

namespace CustomControls
{
	public class DataGridViewTextBoxColumnExt : System.Windows.Forms.DataGridViewTextBoxColumn
	{
		private static object syncObj = new object();
		private bool isDisposed = false;
		public DataGridViewTextBoxColumnExt() : base() { }


		System.Nullable<bool> _visibleExt;
		public override bool Visible
		{
			get
			{
				return base.Visible;
			}
			set
			{
				base.Visible = value;
				// VisibleExt is read after base.Visible changes, so if it was never read before,
				// it caches the new value and nothing is reverted.
				if (value != this.VisibleExt)
				{
					this.Disposed += new EventHandler(DataGridViewTextBoxColumnExt_Disposed);
					System.Threading.ThreadStart restore = () =>
						{
							System.Threading.Thread.Sleep(20);

							_syncContext.Post(__ =>
							{
								lock (syncObj)
								{
									if (!this.isDisposed)
									{
										this.Visible = this.VisibleExt;
									}
									// Unhooks the handler added for this restore, since each
									// differing assignment adds one.
									this.Disposed -= new EventHandler(DataGridViewTextBoxColumnExt_Disposed);
								}
							}, null);
						};

					new System.Threading.Thread(restore).Start();
				}
			}
		}

		void DataGridViewTextBoxColumnExt_Disposed(object sender, EventArgs e)
		{
			lock (syncObj)
			{
				isDisposed = true;
			}
		}

		public bool VisibleExt
		{
			get
			{
				if (!_visibleExt.HasValue) _visibleExt = this.Visible;
				return _visibleExt.Value;
			}
			set
			{
				_visibleExt = value;
				this.Visible = _visibleExt.Value;
			}
		}
		/// <summary>
		/// Captured at construction, or the thread pool's when the thread has none; restores post here.
		/// </summary>
		private System.Threading.SynchronizationContext _syncContext = System.Threading.SynchronizationContext.Current ?? new System.Threading.SynchronizationContext();

	}
}
