// Stand-in for the driver's hidden-string table. The strings are hidden on purpose: this
// decodes nothing and returns only a marker with the id, e.g. "#334037213", which no caller
// can read as an address or as a format item.
#pragma warning disable CS8981 // the table keeps its own name
public static class aj
{
    public static string jp(int id) => "#" + id;
}
