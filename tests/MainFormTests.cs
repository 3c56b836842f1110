using System.Collections.Generic;
using System.IO;
using Xunit;

// The main window's jobs, driven through MainForm as a user's clicks reach its methods.
[Collection("stub")]
public class MainFormTests
{
    readonly Stub stub;
    public MainFormTests(Stub stub) { this.stub = stub; }

    static MainForm Open(string gameDir)
    {
        Cfg.GameDir = gameDir;
        var f = new MainForm(false);
        var h = f.Handle;
        Stub.Call(f, "Begin");
        return f;
    }
    static string State(MainForm f) { return Stub.Get<object>(f, "state").ToString(); }

    [Fact]
    public void BeginShowsServerStatusAndNews()
    {
        using (MainForm f = Open(Stub.Temp()))
        {
            Assert.True(Stub.Until(() => Stub.Get<List<Dictionary<string, object>>>(f, "news").Count > 0));
            Assert.True(Stub.Get<bool>(f, "serverOnline"));
            Assert.True(Stub.Get<int>(f, "players") >= 0);
            Assert.Equal(L.En ? "season-3" : "sezon-3", Json.S(Stub.Get<List<Dictionary<string, object>>>(f, "news")[0], "slug"));
        }
    }
}
