namespace NORBEZA.Omega
{
    /// <summary>
    /// Process-wide references shared between the forms.
    /// </summary>
    public static class Globals
    {
        public static Main pForm;
    }
}
