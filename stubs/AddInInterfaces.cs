// Stand-in for the add-in interfaces of the 1C:Enterprise host that loads RecognizeDocument:
// only what the add-in implements. The host itself is not rebuilt.
namespace RecognizeDocument
{
    public interface IInitDone
    {
        void Init(object connection);
    }

    public interface ILanguageExtender
    {
    }
}
