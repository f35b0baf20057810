namespace BentoBox.Tests;

/// <summary>Starting, adding and closing workstations through WorkspaceManager.</summary>
public class WorkspaceTests
{
    [Fact]
    public void Plain_start_opens_every_saved_workstation_in_order()
    {
        using var desk = new Desk("""
        { "Workstations": [ { "Id": "b", "Name": "Second", "OrderIndex": 1 }, { "Id": "a", "Name": "First", "OrderIndex": 0 } ] }
        """);
        Assert.Equal(["First", "Second"], WorkspaceManager.Forms.Select(f => f.Workstation.Name));
        Assert.Equal("First — BentoBox", desk.Form(0).Text);
        Assert.True(desk.Form(1).Visible);
    }
}
