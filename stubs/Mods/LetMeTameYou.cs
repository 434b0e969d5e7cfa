// Stand-in for the LetMeTameYou mod (meldurson.LetMeTameYou): its plug-in, and LMTY_AnimalAI, the
// MonsterAI it gives the passive animals it makes tameable. Such an animal never fights: it flees
// from an enemy it sees, and otherwise follows whoever it was told to follow.
using System.Linq;
using BepInEx;
using UnityEngine;

namespace LetMeTameYou
{
    [BepInPlugin("meldurson.LetMeTameYou", "LetMeTameYou", "1.0.0")]
    public sealed class LetMeTameYouPlugin : BaseUnityPlugin { }

    public class LMTY_AnimalAI : MonsterAI
    {
        public override bool UpdateAI(float dt)
        {
            if (!m_nview.IsValid() || !m_nview.IsOwner()) return false;
            UpdateRegeneration(dt);
            var threat = Character.GetAllCharacters().Where(c => c && !c.IsDead() && IsEnemy(m_character, c) && CanSeeTarget(c))
                .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
            if (threat)
            {
                Flee(dt, threat.transform.position);
                return true;
            }
            var follow = GetFollowTarget();
            if (follow)
            {
                Follow(follow, dt);
                return true;
            }
            StopMoving();
            return true;
        }
    }
}
