/*
 * Shows a small progress dialog on its own background STA thread with its own message loop, so
 * code busy on another thread can keep updating it. The constructor starts that thread and blocks
 * until the form's Shown event fires, so the form and labels exist before any update call.
 * UpdateProgress and MarkCompleted queue their changes to the UI thread with BeginInvoke and
 * ignore failures. Dispose closes the form synchronously, then waits up to two seconds for the
 * thread to end.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ZALVETIA
{
	internal sealed class FinProgressWindow : IDisposable
	{
		private Thread _thread;
		private Form _form;
		private Label _serviceLabel;
		private Label _periodLabel;
		private Label _countLabel;
		private ProgressBar _progressBar;

		/// <summary>
		/// Set from the form's Shown handler; the constructor waits on it, so callers never see a
		/// half-built window.
		/// </summary>
		private readonly ManualResetEvent _ready = new ManualResetEvent(false);

		public FinProgressWindow()
		{
			_thread = new Thread(Run);
			// A background thread does not keep the process alive if Dispose is never called.
			_thread.IsBackground = true;
			// WinForms needs a single-threaded apartment on the thread that owns the form.
			_thread.SetApartmentState(ApartmentState.STA);
			_thread.Start();
			_ready.WaitOne();
		}

		private void Run()
		{
			_form = new Form();
			_form.Text = "HZZO FIN - kontrola računa";
			_form.StartPosition = FormStartPosition.CenterScreen;
			_form.FormBorderStyle = FormBorderStyle.FixedDialog;
			_form.MaximizeBox = false;
			_form.MinimizeBox = false;
			// With no control box the user cannot close the dialog; only Dispose closes it.
			_form.ControlBox = false;
			_form.ShowInTaskbar = true;
			_form.ClientSize = new Size(430, 190);
			_form.Font = new Font("Arial", 9f, FontStyle.Regular);

			Label title = new Label();
			title.Text = "HZZO FIN - kontrola računa";
			title.Font = new Font(_form.Font, FontStyle.Bold);
			title.AutoSize = false;
			title.TextAlign = ContentAlignment.MiddleCenter;
			title.SetBounds(15, 12, 400, 24);

			_serviceLabel = new Label();
			_serviceLabel.AutoSize = false;
			_serviceLabel.TextAlign = ContentAlignment.MiddleCenter;
			_serviceLabel.SetBounds(15, 43, 400, 20);

			_periodLabel = new Label();
			_periodLabel.AutoSize = false;
			_periodLabel.TextAlign = ContentAlignment.MiddleCenter;
			_periodLabel.SetBounds(15, 66, 400, 22);

			_countLabel = new Label();
			_countLabel.AutoSize = false;
			_countLabel.TextAlign = ContentAlignment.MiddleCenter;
			_countLabel.SetBounds(15, 91, 400, 20);

			_progressBar = new ProgressBar();
			_progressBar.Minimum = 0;
			// Placeholder range until the first UpdateProgress call sets the real total.
			_progressBar.Maximum = 1;
			_progressBar.Value = 0;
			_progressBar.Style = ProgressBarStyle.Continuous;
			_progressBar.SetBounds(30, 119, 370, 22);

			Label bottom = new Label();
			bottom.Text = "Molimo pričekajte...";
			bottom.AutoSize = false;
			bottom.TextAlign = ContentAlignment.MiddleCenter;
			bottom.SetBounds(15, 150, 400, 20);

			_form.Controls.Add(title);
			_form.Controls.Add(_serviceLabel);
			_form.Controls.Add(_periodLabel);
			_form.Controls.Add(_countLabel);
			_form.Controls.Add(_progressBar);
			_form.Controls.Add(bottom);

			_form.Shown += delegate
			{
				_ready.Set();
			};

			// Runs this thread's message loop until the form is closed, which is what lets
			// BeginInvoke and Invoke from other threads reach the controls.
			Application.Run(_form);
		}

		public void UpdateProgress(string serviceName, DateTime from, DateTime to, int current, int total)
		{
			if (_form == null || _form.IsDisposed) return;

			try
			{
				_form.BeginInvoke((MethodInvoker)delegate
				{
					_serviceLabel.Text = serviceName;
					_periodLabel.Text = "Obrada razdoblja: " + from.ToString("dd.MM.yyyy.", System.Globalization.CultureInfo.InvariantCulture) + " - " + to.ToString("dd.MM.yyyy.", System.Globalization.CultureInfo.InvariantCulture);
					_countLabel.Text = "Obrađuje se: " + current.ToString(System.Globalization.CultureInfo.InvariantCulture) + " / " + total.ToString(System.Globalization.CultureInfo.InvariantCulture);
					// Keeps Maximum at least 1 when total is 0.
					_progressBar.Maximum = Math.Max(1, total);
					// The bar shows items finished before the current one: current 3 of 10 gives
					// value 2, and current 0 is clamped to 0.
					_progressBar.Value = Math.Max(0, Math.Min(current - 1, _progressBar.Maximum));
				});
			}
			catch
			{
			}
		}

		public void MarkCompleted(int total)
		{
			if (_form == null || _form.IsDisposed) return;

			try
			{
				_form.BeginInvoke((MethodInvoker)delegate
				{
					_countLabel.Text = "Obrađeno: " + total.ToString(System.Globalization.CultureInfo.InvariantCulture) + " / " + total.ToString(System.Globalization.CultureInfo.InvariantCulture);
					_progressBar.Maximum = Math.Max(1, total);
					_progressBar.Value = _progressBar.Maximum;
				});
			}
			catch
			{
			}
		}

		public void Dispose()
		{
			if (_form != null && !_form.IsDisposed)
			{
				try
				{
					// Invoke waits for Close to run, so the message loop is already ending when
					// Join is called.
					_form.Invoke((MethodInvoker)delegate
					{
						_form.Close();
					});
				}
				catch
				{
				}
			}

			if (_thread != null && _thread.IsAlive)
			{
				// Dispose returns after two seconds even if the UI thread has not finished.
				_thread.Join(2000);
			}

			_ready.Dispose();
		}
	}
}
