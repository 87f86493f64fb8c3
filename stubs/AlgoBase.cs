// Stand-in for the host SDK's soft-processor support: the byte-code loader and the mailbox answer.
using AlgoPhy;

namespace AlgoBase
{
    public interface IMicroBlaze
    {
        byte[] GetByteCode();
    }

    public static class MicroBlazeHandler
    {
        public static void LoadByteCode(IMicroBlaze microBlaze, VhdlMB3_V03Api api)
        {
            api.LoadByteCode(microBlaze.GetByteCode());
        }
    }

    public class MbApiResponse
    {
        public bool Fail { get; set; }
        public string ResponseString { get; set; }
    }
}
