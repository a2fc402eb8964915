using System;
using System.IO;
using System.Linq;
using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Views;
using PELTELOR.ElreVia.POUObject;
using PELTELOR.ElreVia.ProjectCompare;
using Xunit;

// "project compare <file>" as the frame's menu runs it: the primary project against a saved project file.
public class ProjectCompareTests
{
    static string Row(GenericDiffViewNode n) => n == null ? null : $"{n.DiffState}:{n.LeftNode?.GetString()}/{n.RightNode?.GetString()}";

    static IProject Project(string stFile, ProjectAttributes[] attributes, params string[] namesAndTexts)
    {
        var project = SystemInstances.Engine.Projects.CreateProject(Path.Combine(Path.GetTempPath(), "compare-tests", Guid.NewGuid().ToString()), stFile, attributes);
        for (int i = 0; i < namesAndTexts.Length; i += 2)
            Host.OM.AddObject(project.Handle, Guid.Empty, Guid.NewGuid(), new POUObject("PROGRAM " + namesAndTexts[i], namesAndTexts[i + 1]), namesAndTexts[i]);
        return project;
    }

    [Fact]
    public void ProjectCompareShowsTheObjectsAddedDeletedAndChangedSinceTheProjectFile()
    {
        _ = Host.OM;
        var engine = SystemInstances.Engine;
        var old = Project("Old.project", new ProjectAttributes[0], "Deleted", "", "Motor", "a := 1;", "Same", "b := 2;");
        old.Save();
        old.Close();
        var primary = Project("New.project", new[] { ProjectAttributes.Primary }, "Added", "", "Motor", "a := 2;", "Same", "b := 2;");
        var command = engine.CommandManager.GetCommand(new Guid("{501C9E3E-8E9A-425F-B26D-135A3ACCA0AA}"));
        try
        {
            Assert.Throws<BatchInteractiveException>(() => command.ExecuteBatch(new[] { old.Path }));
            engine.Frame = ComponentManager.Singleton.CreateInstance<IFrame>(new Guid("{F9E83065-701C-4cb4-90D4-DDC4C1FB8EB6}"));
            engine.Frame.Form.Show();
            command.ExecuteBatch(new[] { old.Path });

            var view = (GenericDiffView)engine.Frame.ActiveView;
            // Objects pair by name only; an added or deleted object counts with each of its lines, a changed one by its changed line.
            Assert.Equal(new[] { "Added:Added/", "Deleted:/Deleted", "Equal:Motor/Motor", "Equal:Same/Same" }, view.Model.RootNodes.Select(Row));
            Assert.Equal(new[] { 2, 2, 1 }, new[] { view.Model.AdditionsCount, view.Model.DeletionsCount, view.Model.ChangesCount });
            // An added object has no right side: its tool tip there is empty.
            Assert.Equal(new[] { "Added", "" }, new[] { 0, 1 }.Select(view.Model.RootNodes.First().GetToolTipText));
            for (int i = 0; i < 6; i++)
                view.GoToNextDiff();
            Assert.Equal("Opposite:a := 2;/a := 1;", Row(view.CurrentDiff));
            // The line's row under its object is the one selected.
            Assert.Same(view.CurrentDiff, view.Controls.OfType<TreeTableView>().Single().SelectedNodes.Single().ModelNode);
            view.GoToPreviousDiff();
            Assert.Equal("Deleted:/PROGRAM Deleted", Row(view.CurrentDiff));
        }
        finally
        {
            engine.Frame?.Form.Dispose();
            engine.Frame = null;
            primary.Close();
        }
    }
}
