using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ObraVik.Backend.Subsystems;

namespace ObraVik
{
    /// <summary>
    /// How the project properties window sizes itself around a page.
    /// </summary>
    public enum AutoSizeMode { GrowOnly, GrowAndShrink }

    public class SettingsChangedEventArgs : EventArgs
    {
        public static new readonly SettingsChangedEventArgs Empty = new SettingsChangedEventArgs();
    }

    /// <summary>
    /// Raised by a page when the user edits a value, so that the window enables saving.
    /// </summary>
    public delegate void SettingsChanged(object sender, SettingsChangedEventArgs e);

    /// <summary>
    /// What a page may change while its settings are saved. The pages save into the settings object they are
    /// given; the context collects nothing else yet.
    /// </summary>
    public class PropertyPageEditContext
    {
    }

    /// <summary>
    /// A page of the project properties window: a WinForms Control or a WPF element that loads its values from the
    /// settings object of the edited configuration and saves them back into it.
    /// </summary>
    public interface IProjectPropertiesPage
    {
        AutoSizeMode AutoSizeMode { get; }
        System.Windows.Forms.Control Control { get; }
        UIElement WPFControl { get; }

        void LoadSettings(object settingsObject, object pendingChanges);
        void SaveSettings(object settingsObject, PropertyPageEditContext ectx);

        event SettingsChanged SettingsChanged;
    }

    /// <summary>
    /// A page that needs to know the project it edits (its settings file, paths and configuration).
    /// </summary>
    public interface IExtendedProjectPropertiesPage
    {
        bool SetProjectContext(ProjectContext newProjectContext, ProjectPageContext ctx2);
    }

    /// <summary>
    /// The window's entry for a page: its place (SortOrder), icon and title, and the page itself, created when the
    /// window opens for a project.
    /// </summary>
    public interface IProjectPropertiesPageDescription
    {
        int SortOrder { get; }
        System.Drawing.Image Icon { get; }
        string Title { get; }
        IProjectPropertiesPage CreateSettingsPage(ProjectContext newProjectContext, ProjectPageContext ctx2);
    }

    /// <summary>
    /// Base of the page descriptions (the pages' nested Stub classes): the window lists every class derived from
    /// it, in the order of SortOrder.
    /// </summary>
    public abstract class ProjectPropertiesPageDescriptionStub
    {
        /// <summary>
        /// One instance of each page description of the assembly, sorted by SortOrder.
        /// </summary>
        public static IProjectPropertiesPageDescription[] CreateAll()
        {
            return CreateDerived<ProjectPropertiesPageDescriptionStub, IProjectPropertiesPageDescription>().OrderBy(d => d.SortOrder).ToArray();
        }

        /// <summary>
        /// An instance of each class of the assembly that derives from TBase and implements TPage. Where WPF is
        /// missing, the WPF pages' types do not load; they are left out.
        /// </summary>
        internal static IEnumerable<TPage> CreateDerived<TBase, TPage>()
        {
            Type[] types;
            try
            {
                types = typeof(ProjectPropertiesPageDescriptionStub).Assembly.GetTypes();
            }
            catch (System.Reflection.ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }
            foreach (var type in types)
            {
                bool isPage;
                try
                {
                    isPage = !type.IsAbstract && typeof(TBase).IsAssignableFrom(type) && typeof(TPage).IsAssignableFrom(type);
                }
                catch (TypeLoadException)
                {
                    isPage = false;
                }
                if (isPage)
                    yield return (TPage)Activator.CreateInstance(type);
            }
        }
    }

    /// <summary>
    /// The Visual Studio side of the edited configuration: ProjectObject builds its design-time targets.
    /// </summary>
    public class ProjectPageContext
    {
        public VSVersionAdapter.IVCConfiguration ProjectObject;

        public ProjectPageContext(VSVersionAdapter.IVCConfiguration projectObject)
        {
            ProjectObject = projectObject;
        }
    }

    public static class SettingsObjectExtensions
    {
        /// <summary>
        /// The part of a configuration's settings that a page edits: the settings object itself when it is a T,
        /// else its project, build or debug subsystem settings that are a T. Throws when there is none, since the
        /// window only shows a page for configurations that have its settings.
        /// </summary>
        public static T As<T>(this object settingsObject) where T : class
        {
            if (settingsObject is T direct)
                return direct;
            if (settingsObject is ObraVikProjectSettings2 settings)
            {
                var found = new object[] { settings.Project, settings.Build, settings.Debug }.OfType<T>().FirstOrDefault();
                if (found != null)
                    return found;
            }
            throw new InvalidCastException(string.Format("The settings of this configuration have no {0}", typeof(T).Name));
        }
    }
}
