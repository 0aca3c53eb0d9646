using Xunit;

namespace BribeRio.Installer.Tests;

// the setup run's connection step (job 6)
public class EinrichtungsLaufTests
{
    [Fact]
    public void Wiederholter_Lauf_behaelt_den_gespeicherten_Datenbanknamen()
    {
        var ordner = Directory.CreateTempSubdirectory().FullName;
        try
        {
            File.WriteAllText(Path.Combine(ordner, "local_sql.json"),
                """{"ConnectionString":"Server=.\\BRIO;Database=Firma;Integrated Security=True","InstanceName":".\\BRIO"}""");
            // the form still holds its default name "BribeRio"
            Assert.Equal("Firma", new MainViewModel().BuildInstallerOptions(@".\BRIO", ordner).DatabaseName);
        }
        finally { Directory.Delete(ordner, true); }
    }
}
