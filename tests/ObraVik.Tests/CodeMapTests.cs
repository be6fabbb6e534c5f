using System;
using System.ComponentModel.Design;
using System.Linq;
using System.Reflection;
using Microsoft.VisualStudio.GraphModel;
using Microsoft.VisualStudio.Progression;
using Dravidor.LanguageServices.Interfaces;
using Moq;
using Xunit;

namespace ObraVik.Tests
{
    /// <summary>
    /// The C/C++ Code Map commands in Visual Studio's Code Map (024 CodeMapProvider): the language service creates the
    /// provider, which puts the commands on every graph pane. The graphs themselves (GraphModel) need WPF, which Mono
    /// lacks, so nodes and links are not built here.
    /// </summary>
    public class CodeMapTests
    {
        static Mock<IGraphDocumentWindowPane> Pane(IMenuCommandService menus)
        {
            var pane = new Mock<IGraphDocumentWindowPane>();
            pane.Setup(p => p.GetService(typeof(IMenuCommandService))).Returns(menus);
            pane.Setup(p => p.Selection).Returns(new GraphObject[0]);
            return pane;
        }

        [Fact]
        public void TheLanguageServiceCreatesTheProviderThatPutsTheCommandsOnEveryGraphPane()
        {
            var engine = FormsTests.NewEngine();
            var openMenus = new MenuCommandService(new ServiceContainer());
            var open = Pane(openMenus);
            IGraphDocumentNotify notify = null;
            var manager = new Mock<IGraphDocumentManager>();
            manager.Setup(m => m.Windows).Returns(new[] { open.Object });
            manager.Setup(m => m.AdviseGraphDocumentEvents(It.IsAny<IGraphDocumentNotify>())).Callback<IGraphDocumentNotify>(n => notify = n);
            var site = new Mock<IServiceProvider>();
            site.Setup(s => s.GetService(typeof(IGraphDocumentManager))).Returns(manager.Object);

            var service = new CodeLanguageService(engine);
            // As SetSite keeps the site (it also asks it for the package's locale: Visual Studio's Package needs WPF).
            typeof(Microsoft.VisualStudio.Package.LanguageService).GetField("site", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, site.Object);
            service.InitializeServices();

            var provider = Assert.IsType<CodeMapProvider>(service.CodeMap);
            Assert.Same(provider, notify);
            Assert.Equal(engine.GetType().GUID, provider.LanguageId);
            // The command of the language's Code Map source, hidden while no C/C++ node is selected.
            CompletionSource source = engine.ProjectSettingsProvider;
            var id = new CommandID(source.ProviderId, source.Priority);
            var command = openMenus.FindCommand(id);
            Assert.NotNull(command);
            Assert.False(command.Visible);

            // A pane opened later gets the command too, once.
            var newMenus = new MenuCommandService(new ServiceContainer());
            var created = Pane(newMenus);
            notify.OnGraphDocumentCreated(created.Object);
            var added = newMenus.FindCommand(id);
            notify.OnGraphDocumentCreated(created.Object);
            Assert.Same(added, newMenus.FindCommand(id));
        }

        [Theory]
        [InlineData("ns::f(int)", "(ns::f&leftb;int&rightb;)")]
        [InlineData("a<b>@&amp;", "(a&lt;b&gt;&at;&amp;amp;)")]
        public void NodeIdsEscapeTheCharactersThatDgmlIdsReserveAndDecodeBack(string id, string encoded)
        {
            Assert.Equal(encoded, CodeMapProvider.EncodeId(id));
            Assert.Equal(id, CodeMapProvider.DecodeId(encoded));
        }
    }
}
