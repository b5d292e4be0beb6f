/// <summary>
/// Settings handed in by the page that hosts a web build. Only a web page sets one; elsewhere
/// Current stays null.
/// </summary>
public sealed class StudyWebConfiguration
{
    public string billingModulus, billingExponent;
    public static StudyWebConfiguration Current { get; private set; }
}
