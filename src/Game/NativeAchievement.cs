/*
 * Achievement type that hooks no events and never reports its requirements as met.
 */
using RoR2;
using RoR2.Achievements;

namespace BeyondMastery.Game
{
  public sealed class NativeAchievement : BaseAchievement
  {
    public override void OnInstall() { }
    public override void OnUninstall() { }
    public override bool UserMeetsRequirements() => false;
  }
}
