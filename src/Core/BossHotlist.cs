/*
 * Builds the text checklist of the ten challenges for one survivor from that player's grants.
 * Lines are marked earned, unearned or unknown, and unearned names can be hidden. The result ends
 * with a TextMesh Pro size tag.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BeyondMastery.Core
{
    public static class BossHotlist
    {
        /// <summary>
        /// Labels are taken by position alongside Catalogue.Challenges. Both arrays must keep the
        /// same order and length.
        /// </summary>
        private static readonly string[] targets = {
            "Mithrix · Karma 8+", "Voidling", "False Son", "Twisted Scavenger", "Solus Wing",
            "Collective · Accept", "Collective · Reject", "Anima Harvester", "Echo of Providence",
            "All eight bosses + victory"
        };

        public static string Render(string survivor, IEnumerable<Grant> grants, bool available, bool reveal = true)
            => Render(survivor, grants, available, reveal, null);

        public static string Render(string survivor, IEnumerable<Grant> grants, bool available,
            bool reveal, ISet<string> unavailable)
        {
            grants = grants ?? System.Array.Empty<Grant>();
            // Only this survivor's grants count, and the set merges duplicate grants, so two
            // voidling grants count once.
            var earned = new HashSet<string>(grants.Where(g => g.Survivor == survivor).Select(g => g.Challenge));
            var done = Catalogue.Challenges.Count(c => earned.Contains(c.Key));
            var text = new StringBuilder();
            // The header uses a fixed total of ten.
            text.Append(available ? $"{done} / 10 earned for this survivor" : "Profile progress unavailable").Append('\n');
            for (var index = 0; index < Catalogue.Challenges.Length; index++)
            {
                var challenge = Catalogue.Challenges[index];
                var earned_challenge = earned.Contains(challenge.Key);
                // When progress is unavailable, every line shows [?] whatever has been earned.
                text.Append(!available ? "[?] " : earned_challenge ? "[X] " : "[ ] ")
                    .Append(reveal || earned_challenge ? targets[index] : "Encounter " + (index + 1));
                // The tracking note is added only to unearned entries.
                if (!earned_challenge && unavailable != null && unavailable.Contains(challenge.Key))
                    text.Append(" · tracking unavailable");
                text.Append('\n');
            }
            return text.Append("<size=85%>Monsoon or official Eclipse</size>").ToString();
        }
    }
}
