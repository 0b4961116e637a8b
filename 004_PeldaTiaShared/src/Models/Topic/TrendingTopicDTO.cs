/*
 * One trending question and its id; Question starts empty, not null.
 */
namespace PeldaTia.Shared.Models.Topic
{
    public class TrendingTopicDTO
    {
        public int TrendingTopicId { get; set; }
        public string Question { get; set; } = string.Empty;
    }
}
