using System;
using System.Linq;
using System.Windows;
using ObraVik.VSSpecific;
using VSVersionAdapter;

namespace ObraVik
{
    /// <summary>
    /// The newer page API (pages of MSBuild-based projects, whose settings live in the Visual Studio project): how
    /// the window sizes itself around a page.
    /// </summary>
    public enum PropertyPageAutoSizeMode { None, GrowOnly, GrowAndShrink }

    public delegate void SettingsChangedEventHandler(object sender, SettingsChangedEventArgs e);

    /// <summary>
    /// What a page may evaluate while its values are stored. The pages store into the settings object they are
    /// given; the context carries nothing else yet.
    /// </summary>
    public class EvaluationContext
    {
    }

    /// <summary>
    /// A page controller: its Control or WPF element, loading values from the configuration's settings object and
    /// storing them back.
    /// </summary>
    public interface IPropertyPageController2
    {
        System.Windows.Forms.Control Control { get; }
        UIElement WPFControl { get; }
        PropertyPageAutoSizeMode AutoSizeMode { get; }

        event SettingsChangedEventHandler SettingsChanged;

        void LoadSettings(object settingsObject, object pendingChanges);
        void StoreSettings(object settingsObject, EvaluationContext ectx);
    }

    /// <summary>
    /// A controller that is attached to the project and configuration it edits.
    /// </summary>
    public interface IPropertyPageController2Ex : IPropertyPageController2
    {
        bool AttachToProject(ProjectContext newProjectContext, IVCConfiguration2 ctx2);
    }

    /// <summary>
    /// Asks the window to change the project itself: the window calls the transform with the project, the edited
    /// configuration, a new context for the change and the filter context that commits it.
    /// </summary>
    public delegate void OneWayTransformProjectRequested(object sender, Action<IVCProject2, IVCConfiguration, ProjectContext, PropertyFilterContext> transform);

    /// <summary>
    /// A page whose buttons change the project (add a framework, switch on a linker option) instead of a value.
    /// </summary>
    public interface IOneWayTransformingPropertyPage
    {
        event OneWayTransformProjectRequested OneWayTransformRequested;
    }

    /// <summary>
    /// The window's entry for a controller page (newer API): place, icon, title, and the controller.
    /// </summary>
    public interface IPropertyPageStub
    {
        int SortOrder { get; }
        System.Drawing.Image Icon { get; }
        string Title { get; }
        IPropertyPageController2Ex CreatePageFromDataContext(ProjectContext newProjectContext, IVCConfiguration2 ctx2);
    }

    /// <summary>
    /// Base of the controller pages' Stub classes: the window lists every class derived from it, by SortOrder.
    /// </summary>
    public abstract class SettingsPageStubFromDataContext
    {
        public static IPropertyPageStub[] CreateAll()
        {
            return ProjectPropertiesPageDescriptionStub.CreateDerived<SettingsPageStubFromDataContext, IPropertyPageStub>().OrderBy(d => d.SortOrder).ToArray();
        }
    }

    /// <summary>
    /// The changes a one-way transform made to the project, kept until CommitChanges writes the project file.
    /// </summary>
    public class PropertyFilterContext
    {
        readonly IVCProject2 _Project;

        public PropertyFilterContext(IVCProject2 project)
        {
            _Project = project;
        }

        public bool Committed { get; private set; }

        public void CommitChanges()
        {
            _Project.Save();
            Committed = true;
        }
    }
}
