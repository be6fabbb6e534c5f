/*
 * Lists the icons a tool window can show and the contract each hosted tool window implements:
 * title text with change notification, icon, enabled and tab visibility, lifecycle callbacks, and
 * GetFrameworkElement, which returns the content as a plain object.
 */
using System;

namespace GalleRio.GUI
{
	public enum ToolWindowIcon { Tux, ConsoleOld, Logcat, Embedded, Vgdb, Comport, FileManager, Profiler, Console, Lens, Find, Graph, Tree, Memory, Timer, RunningScript, Information, RealTimeWatch };

	public interface IToolWindowBase
	{
		string Text { get; }
		event EventHandler TextChanged;
		ToolWindowIcon IconIndex { get; }
		bool IsEnabled { get; }
		bool VisibleTabToolWindow { get; }
		void OnToolWindowActivating();
		void OnWindowDisablingFromArbitraryThread();
		void OnShownViaMenuCommand();
		object GetFrameworkElement();
		void OnToolWindowClosed();
		void OnToolWindowVisibilityChanged(bool isVisible);
		void SetLoadInProgressStatus(bool loadInProgress);
	}
}
