using FacturationDZ.Services;
public class Smoke
{
    [Fact]
    public void Taxes()
    {
        var db = new DatabaseService(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));
        Assert.Equal(3, db.ListerTaxes().Count);
        var f = new Form(); var b = new Guna.UI2.WinForms.Guna2Button(); f.Controls.Add(b); f.Show(); f.Close();
    }
}
