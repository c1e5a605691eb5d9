/*
 * Holds a reward skin manifest read from JSON with camelCase member names. Validate rejects any
 * manifest that does not tie a ready, named skin to the entitlement derived from its survivor and
 * challenge.
 */
using System;
using System.Runtime.Serialization;

namespace BeyondMastery.Core
{
    [DataContract]
    public sealed class RewardManifest
    {
        [DataMember(Name="schemaVersion")] public int SchemaVersion;
        [DataMember(Name="providerId")] public string ProviderId;
        [DataMember(Name="survivorKey")] public string SurvivorKey;
        [DataMember(Name="challengeKey")] public string ChallengeKey;
        [DataMember(Name="rewardFamily")] public string RewardFamily;
        [DataMember(Name="entitlementId")] public string EntitlementId;
        [DataMember(Name="skinProviderId")] public string SkinProviderId;
        [DataMember(Name="skinDefName")] public string SkinDefName;
        [DataMember(Name="presentationStatus")] public string PresentationStatus;
        [DataMember(Name="requiredPlugins")] public string[] RequiredPlugins;
        public void Validate()
        {
            if(SchemaVersion!=1) throw new ArgumentException("Unsupported reward manifest schema");
            Catalogue.ValidateKey(ProviderId);Catalogue.ValidateKey(SurvivorKey);Catalogue.ValidateKey(SkinProviderId);
            // Status must be exactly "ready", and a name that is only whitespace fails.
            if(string.IsNullOrWhiteSpace(SkinDefName)||PresentationStatus!="ready")throw new ArgumentException("A ready, named real skin is required");
            // Family and entitlement must equal what Catalogue derives from ChallengeKey and
            // SurvivorKey, so a manifest cannot claim another challenge's entitlement.
            if(Catalogue.Find(ChallengeKey).Family!=RewardFamily||Catalogue.Entitlement(SurvivorKey,ChallengeKey)!=EntitlementId)throw new ArgumentException("Manifest family/entitlement mismatch");
        }
    }
}
