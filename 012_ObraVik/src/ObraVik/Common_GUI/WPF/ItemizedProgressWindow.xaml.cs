/*
 * Runs a caller's action on a new STA thread while the calling thread shows a modal progress
 * window, then turns the outcome into a return value or an exception. The action and the window
 * share one progress context, and the worker and dialog share two captured variables, the result
 * and the intercepted exception. When the worker finishes or fails, it posts work to the caller's
 * dispatcher that closes the window, and closing the window lets ShowDialog return. An abort is
 * reported ahead of any error.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ObraVik.Add_In.Tool_Windows.WPF;

namespace ObraVik.Common_GUI.WPF
{
	public delegate _ResultType ItemizedProgressAction<_ResultType>(DockedProgressPresenter.DynamicItemizedProgressContext ctx);

	public delegate void ItemizedProgressExceptionHandler(Exception ex, ref bool keepWindowOpen);

	/// <summary>
	/// Interaction logic for ItemizedProgressWindow.xaml
	/// </summary>
	public partial class ItemizedProgressWindow : Window
	{
		public ItemizedProgressWindow ()
		{
			InitializeComponent();
			ObraVik.GUI.WPF.AdvancedMessageBox.FixWindowParent(this);
			Title = "ObraVik";
		}

		public static _ResultType RunAction<_ResultType>(ItemizedProgressAction<_ResultType> action, string title, string caption,
			ItemizedProgressExceptionHandler exceptionHandler, int noFormTimeout, params string[] stages)
		{
			// Captured on the calling thread, which must be the one that later runs ShowDialog,
			// because every close request is posted to this dispatcher.
			Dispatcher uiThreadDispatcher = Dispatcher.CurrentDispatcher;
			DockedProgressPresenter.DynamicItemizedProgressContext ctx = new DockedProgressPresenter.DynamicItemizedProgressContext(uiThreadDispatcher, caption, stages);
			ItemizedProgressWindow frm = new ItemizedProgressWindow() { DataContext = ctx };
			
			_ResultType ret = default(_ResultType);
			Exception interceptedException = null;

			Thread thr = new Thread((ThreadStart)delegate()
				{
					try
					{
						// Written on the worker thread and read only after ShowDialog returns,
						// which happens after the close request posted below.
						ret = action(ctx);
						uiThreadDispatcher.BeginInvoke((ThreadStart)delegate()
						{
							try
							{
								if (frm.IsVisible)
									frm.Close();
							}
							catch
							{
							}
						});
					}
					catch (Exception ex)
					{
						uiThreadDispatcher.BeginInvoke((ThreadStart)delegate()
						{
							// Runs on the UI thread. The exception stays pending unless the
							// handler returns normally, and if the handler throws, its exception
							// replaces the original one.
							interceptedException = ex;

							try
							{
								// With the default false the window closes. A handler can set it
								// to true so that the window stays open until the user closes it.
								bool close = false;

								if (exceptionHandler != null)
									try
									{
										exceptionHandler(ex, ref close);
										interceptedException = null;
									}
									catch (Exception newEx)
									{
										interceptedException = newEx;
									}

								if (!close && frm.IsVisible)
									frm.Close();
							}
							catch
							{
							}
						});
					}
				});

			thr.SetApartmentState(ApartmentState.STA);
			thr.Start();

			frm.ShowDialog();

			// Checked before the intercepted exception, so an aborted run throws
			// OperationCanceledException even when the action also failed.
			if (ctx.IsAborted)
				throw new OperationCanceledException();

			if (interceptedException != null)
				throw interceptedException;

			return ret;
		}

	}
}
