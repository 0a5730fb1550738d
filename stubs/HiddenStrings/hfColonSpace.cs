// Stand-in for the hidden string pool of SOLNOTEC.Support: the program hides these strings, so this
// pool decodes nothing and gives empty text for every id.
namespace SOLNOTEC.Support
{
    public class hfColonSpace
    {
        public static readonly hfColonSpace gs = new hfColonSpace();

        public string se(int id) => string.Empty;
    }
}
