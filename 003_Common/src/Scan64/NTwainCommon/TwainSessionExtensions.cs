using System.Linq;
using NTwain.Data;

namespace NTwain
{
    public static class TwainSessionExtensions
    {
        /// <summary>Opens the data source with this id (NTwain opens sources by name only).</summary>
        public static ReturnCode OpenSource(this TwainSession session, int id)
        {
            var source = session.FirstOrDefault(s => s.Id == id);
            return source == null ? ReturnCode.Failure : source.Open();
        }
    }
}
