/*
 * Declares an internal class with one public method, test, whose body is empty.
 */
namespace ERechnungAttach
{
    class ERechnungAttachXmlToPdf
    {
        public void test()
        {
        }
    }
}
