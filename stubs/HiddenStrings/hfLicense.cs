// Stand-in for the hidden string pool of SOLNOTEC.License: the program hides these strings, so this
// pool decodes nothing and gives empty text for every id.
namespace SOLNOTEC.License
{
    public class hfLicense
    {
        public static readonly hfLicense gs = new hfLicense();

        public string se(int id) => string.Empty;
    }
}
