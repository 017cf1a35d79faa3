namespace IxtaTia.Models
{
    /// <summary>
    /// A string variable of the bundle. Assigning Value writes it to the engine at once.
    /// </summary>
    public interface IBootstrapperVariable
    {
        string Name { get; }

        string Value { get; set; }
    }
}
