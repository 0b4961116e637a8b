/*
 * Content for one card: icon, title, body and a list of sample questions that starts empty.
 */
using PeldaTia.Shared.Models.Gamification;

namespace PeldaTia.Shared.Models.InAppEvents
{
    public class WayToUseCard
    {
        public string Icon { get; set; } = default!;
        public string Title { get; set; } = default!;
        public string Body { get; set; } = default!;
        public List<string> SampleQuestions { get; set; } = new();
    }
}
