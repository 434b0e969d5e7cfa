/*
 * Turns host settings from BepInEx config entries and a YAML file into the stat bonus rules for
 * tamed creatures and summons. PollHost is called repeatedly with a clock value and checks the
 * file at most every 4 seconds. On first use it writes the template, and it reparses only when
 * both the write time and the text have changed. Rules is replaced only after Parse returns, so a
 * bad edit leaves the last good rules in place. TamedStatRules then combines a profile with skill,
 * trust and bond levels, and also holds helpers for bond decay and for recovering maximum health.
 */
using System;
using System.IO;
using Bep = BepInEx.Configuration;
using Yaml = YamlDotNet.RepresentationModel;

namespace DraleVia {
    internal sealed class TamedProgressionConfig {
        private const string Section="Tamed Creature Progression";
        internal readonly Bep.ConfigEntry<bool> Enabled,Existing,Offspring,Standalone,FallbackWhenDisabled,ShowStats,SummonBonuses,TameTrust,TameBond,SummonTrust,SummonBond;
        internal readonly Bep.ConfigEntry<float> BondGraceDays,BondLossPerDay;
        /// <summary>
        /// Last accepted YAML text, compared in PollHost so that a touched but unchanged file is
        /// not parsed again.
        /// </summary>
        internal string Yaml { get; private set; }="";
        /// <summary>
        /// Starts as the built-in defaults and is only reassigned with a successful Parse result,
        /// so callers always have rules even before any file is read.
        /// </summary>
        internal TamedProgressionRules Rules { get; private set; }=new TamedProgressionRules();
        /// <summary>
        /// path stays null until the file is known to exist. rejected keeps the text that last
        /// failed to parse, so the same broken text is not reparsed and logged again on every poll.
        /// missingYamlLogged limits the missing-library warning to one message.
        /// </summary>
        string path, rejected; DateTime lastEdit; float nextFileCheck; bool missingYamlLogged;
        /// <summary>
        /// Counted in characters by Parse, separately from the 128000-byte file size check in
        /// PollHost.
        /// </summary>
        internal const int MaxYamlLength=32000;

        internal TamedProgressionConfig(Bep.ConfigFile config) {
            Enabled=config.Bind(Section,"Enabled",true,"Host: enable tame progression and companion Trust and Bond stat bonuses.");
            Existing=config.Bind(Section,"ApplyToExistingTames",true,"Host: adopt older tames with saved evidence of completed taming.");
            Offspring=config.Bind(Section,"ApplyToOffspring",true,"Host: grant progression to documented natural offspring.");
            Standalone=config.Bind(Section,"EnableStandaloneTaming",true,"Register a Jotunn Taming skill when Balrond Extra Skills is absent. Match on all peers and restart.");
            FallbackWhenDisabled=config.Bind(Section,"FallbackWhenBalrondTamingDisabled",false,"Allow the standalone skill when Balrond deliberately disables Taming. Match on all peers and restart.");
            ShowStats=config.Bind(Section,"ShowStatBreakdown",true,"Local: display eligible creatures' progression in the inspector.");
            SummonBonuses=config.Bind(Section,"SummonTrustAndBondBonuses",true,"Host: master switch for the individual summon stat bonuses.");
            TameTrust=config.Bind(Section,"TameTrustBonuses",true,"Host: apply Trust HP and damage bonuses to natural tames.");
            TameBond=config.Bind(Section,"TameBondBonuses",true,"Host: apply Bond HP, damage and speed bonuses to natural tames.");
            SummonTrust=config.Bind(Section,"SummonTrustBonuses",false,"Host: apply Trust HP and damage bonuses to managed summons.");
            SummonBond=config.Bind(Section,"SummonBondBonuses",true,"Host: apply Bond HP, damage and speed bonuses to managed summons.");
            // BepInEx enforces the 0 to 365 range. The two Bond entries live in their own "Bond"
            // section rather than in Section.
            BondGraceDays=config.Bind("Bond","GraceDays",3f,new Bep.ConfigDescription("Host: in-game days away before a personal Bond starts to decay.",new Bep.AcceptableValueRange<float>(0f,365f)));
            BondLossPerDay=config.Bind("Bond","LossPerDay",5f,new Bep.ConfigDescription("Host: Bond points lost per in-game day after the grace period. 0 disables neglect loss.",new Bep.AcceptableValueRange<float>(0f,100f)));
        }

        internal void PollHost(float now) {
            if(now<nextFileCheck) return;
            // Throttles file checks: a call at now=10 sets the next check to 14, and every call
            // before then returns at once.
            nextFileCheck=now+4f;
            try {
                // path is assigned last, so if creating the folder or writing the template throws,
                // path stays null and the next poll tries again.
                if(path==null){ var folder=Path.Combine(BepInEx.Paths.ConfigPath,"DraleVia"); Directory.CreateDirectory(folder); var file=Path.Combine(folder,"TamedCreatureStats.yaml"); if(!File.Exists(file)) File.WriteAllText(file,Template); path=file; }
                // lastEdit is recorded before the file is read, so a read or parse failure is not
                // retried until the file's write time changes again.
                var info=new FileInfo(path); if(info.LastWriteTimeUtc==lastEdit) return; lastEdit=info.LastWriteTimeUtc;
                if(info.Length>128000) throw new FormatException("Configuration file is too large.");
                var text=File.ReadAllText(path); if(text==Yaml || text==rejected) return;
                // rejected is set before Parse and cleared only after it succeeds, so a thrown
                // FormatException leaves the failed text recorded while Rules and Yaml keep their
                // previous values.
                rejected=text; Rules=Parse(text); Yaml=text; rejected=null;
            } catch(FileNotFoundException ex) when(ex.FileName?.IndexOf("YamlDotNet",StringComparison.OrdinalIgnoreCase)>=0) {
                // The filter catches only a load failure for the YamlDotNet assembly. In that case
                // the built-in Rules stay in effect. The flag is set after the first warning so
                // the message appears once.
                if(!missingYamlLogged) Plugin.Log.LogWarning("Tamed progression uses built-in defaults until the shared YamlDotNet library is installed."); missingYamlLogged=true;
            } catch(Exception ex){ Plugin.Log.LogWarning("TamedCreatureStats.yaml: keeping last valid settings. "+ex.Message); }
        }

        /// <summary>
        /// Keeping Parse out of line means YamlDotNet types are first resolved when Parse runs,
        /// inside PollHost's try block, where the YamlDotNet filter can catch a missing assembly.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static TamedProgressionRules Parse(string text) {
            // The length limit is checked before YamlDotNet loads anything.
            if(text.Length>MaxYamlLength) throw new FormatException("Maximum length is "+MaxYamlLength+" characters.");
            var stream=new Yaml.YamlStream(); stream.Load(new StringReader(text));
            // The text must hold exactly one document, and its root must be a mapping rather than
            // a scalar or sequence.
            if(stream.Documents.Count!=1 || !(stream.Documents[0].RootNode is Yaml.YamlMappingNode root)) throw new FormatException("Expected one mapping document.");
            // Creatures is only captured here and read after the loop, so every override starts
            // from the final Defaults wherever the Defaults key appears in the file.
            var rules=new TamedProgressionRules(); Yaml.YamlMappingNode creatures=null; bool current=false;
            foreach(var child in root.Children) {
                switch(Scalar(child.Key,"root")) {
                    // Only the exact scalar "1" counts, so "1.0" or "v1" fails the check below.
                    case "ConfigVersion": current=Scalar(child.Value,"ConfigVersion")=="1"; break;
                    // Defaults starts from TamedStatProfile.Default, so any field missing from the
                    // file keeps its built-in value.
                    case "Defaults": rules.Defaults=ReadProfile(Mapping(child.Value,"Defaults"),rules.Defaults,"Defaults"); break;
                    case "Creatures": creatures=Mapping(child.Value,"Creatures"); break;
                    case "StandaloneXP": ReadExperience(Mapping(child.Value,"StandaloneXP"),rules); break;
                    default: throw new FormatException("Unknown root field "+child.Key+".");
                }
            }
            // Because current starts false, a file with no ConfigVersion key is rejected as well.
            if(!current) throw new FormatException("ConfigVersion must be 1.");
            // When creatures is null the lifted comparison is false, so a file without a Creatures
            // key passes.
            if(creatures?.Children.Count>1000) throw new FormatException("Maximum number of creature entries is 1000.");
            if(creatures!=null) foreach(var child in creatures.Children) {
                // Names ending in "(Clone)" are refused, so keys must be prefab IDs.
                var name=Scalar(child.Key,"Creatures"); if(string.IsNullOrWhiteSpace(name) || name.EndsWith("(Clone)",StringComparison.Ordinal)) throw new FormatException("Expected a prefab ID in Creatures.");
                // Each override copies Defaults by value, since the profile is a struct. For
                // example, Neck with only Domestication.HealthBonus 0.75 equals Defaults except
                // for that one field. A duplicate name makes Dictionary.Add throw, and PollHost
                // reports it.
                rules.Overrides.Add(name,ReadProfile(Mapping(child.Value,name),rules.Defaults,name));
            }
            return rules;
        }

        /// <summary>
        /// Throws FormatException naming the YAML path, which PollHost logs while keeping the
        /// previous settings.
        /// </summary>
        static Yaml.YamlMappingNode Mapping(Yaml.YamlNode node,string path) => node as Yaml.YamlMappingNode ?? throw new FormatException(path+" must be a mapping.");
        /// <summary>
        /// A sequence, a mapping or a null scalar value all fail with the path in the message.
        /// </summary>
        static string Scalar(Yaml.YamlNode node,string path) => (node as Yaml.YamlScalarNode)?.Value ?? throw new FormatException(path+" must be a scalar.");
        /// <summary>
        /// bool.TryParse ignores case, so "True" and "false" are accepted, while "yes" or "1" are
        /// rejected.
        /// </summary>
        static bool Toggle(Yaml.YamlNode node,string path) { return bool.TryParse(Scalar(node,path),out bool value)?value:throw new FormatException(path+" must be true or false."); }
        static float Number(Yaml.YamlNode node,string path,float minimum,float maximum) {
            // Invariant culture makes "0.25" parse the same on every locale. NaN, infinity and
            // values outside the inclusive range all throw.
            if(!float.TryParse(Scalar(node,path),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out float value) || !TamedStatRules.Finite(value) || value<minimum || value>maximum) throw new FormatException(path+" must be a finite number from "+minimum+" to "+maximum+".");
            return value;
        }
        /// <summary>
        /// profile arrives as a copy of the base profile. Only the keys present in the file are
        /// changed before the copy is returned.
        /// </summary>
        static TamedStatProfile ReadProfile(Yaml.YamlMappingNode node,TamedStatProfile profile,string path) {
            foreach(var pair in node.Children) {
                var key=Scalar(pair.Key,path); string name=path+"."+key;
                switch(key) {
                    case "Enabled": profile.Enabled=Toggle(pair.Value,name); break;
                    case "StarScalingBlend": profile.StarScalingBlend=Number(pair.Value,name,0f,1f); break;
                    // Only the value Additive is allowed. It is validated but not stored.
                    case "StackingMode": if(Scalar(pair.Value,name)!="Additive") throw new FormatException(name+" supports Additive."); break;
                    // Domestication takes plain keys such as HealthBonus. Because maximum is
                    // false, an Enabled key here falls through to SetBonus and is rejected, and
                    // the discard flag is never touched.
                    case "Domestication": bool ignored=true; ReadBonuses(Mapping(pair.Value,name),ref profile.Domestication,ref ignored,name,false); break;
                    case "TamingSkill": profile.Taming=ReadSkill(Mapping(pair.Value,name),profile.Taming,name); break;
                    case "Leadership": profile.Leadership=ReadSkill(Mapping(pair.Value,name),profile.Leadership,name); break;
                    // Both spellings write the same Loyalty fields and LoyaltyEnabled flag. Their
                    // stat keys must carry the Max prefix.
                    case "Loyalty": case "TrustAndBond": ReadBonuses(Mapping(pair.Value,name),ref profile.Loyalty,ref profile.LoyaltyEnabled,name,true); break;
                    default: throw new FormatException("Unknown field "+name+".");
                }
            }
            return profile;
        }
        static SkillBonus ReadSkill(Yaml.YamlMappingNode node,SkillBonus skill,string path) {
            foreach(var pair in node.Children) { var key=Scalar(pair.Key,path); string name=path+"."+key;
                // ReferenceLevel must lie between 1 and 500. Every other key goes to SetBonus,
                // which requires the Max prefix.
                if(key=="Enabled") skill.Enabled=Toggle(pair.Value,name); else if(key=="ReferenceLevel") skill.Reference=Number(pair.Value,name,1,500); else SetBonus(ref skill.Maximum,key,pair.Value,name,true);
            }
            return skill;
        }
        static void ReadBonuses(Yaml.YamlMappingNode node,ref StatBonus bonus,ref bool enabled,string path,bool maximum) {
            foreach(var pair in node.Children) { var key=Scalar(pair.Key,path); string name=path+"."+key;
                if(maximum && key=="Enabled") enabled=Toggle(pair.Value,name); else SetBonus(ref bonus,key,pair.Value,name,maximum);
            }
        }
        static void SetBonus(ref StatBonus bonus,string key,Yaml.YamlNode node,string path,bool maximum) {
            // With maximum set, "MaxDamageBonus" becomes "DamageBonus", and a key without the
            // prefix is unknown. Without maximum, a prefixed key reaches the default case and
            // throws.
            if(maximum && key.StartsWith("Max",StringComparison.Ordinal)) key=key.Substring(3); else if(maximum) throw new FormatException("Unknown field "+path+".");
            switch(key) {
                // Health and damage accept 0 to 10, up to ten times the base value, while the two
                // speed bonuses accept 0 to 2.
                case "HealthBonus": bonus.Health=Number(node,path,0,10); break;
                case "DamageBonus": bonus.Damage=Number(node,path,0,10); break;
                case "MovementSpeedBonus": bonus.Movement=Number(node,path,0,2); break;
                case "AttackSpeedBonus": bonus.AttackSpeed=Number(node,path,0,2); break;
                default: throw new FormatException("Unknown field "+path+".");
            }
        }
        static void ReadExperience(Yaml.YamlMappingNode node,TamedProgressionRules rules) {
            foreach(var pair in node.Children) { var key=Scalar(pair.Key,"StandaloneXP"); string path="StandaloneXP."+key;
                switch(key) {
                    // Each XP field is written straight into rules. Fields missing from the file
                    // keep the initial values of TamedProgressionRules.
                    case "Multiplier": rules.XpMultiplier=Number(pair.Value,path,0,20); break;
                    case "Completion": rules.CompletionXp=Number(pair.Value,path,0,100); break;
                    case "Progress": rules.ProgressXp=Number(pair.Value,path,0,100); break;
                    case "Feeding": rules.FeedingXp=Number(pair.Value,path,0,100); break;
                    case "Breeding": rules.BreedingXp=Number(pair.Value,path,0,100); break;
                    default: throw new FormatException("Unknown field "+path+".");
                }
            }
        }
        /// <summary>
        /// Written only when the file does not exist. Its TrustAndBond block omits the speed keys,
        /// so Loyalty movement and attack speed keep the 0.1 from TamedStatProfile.Default.
        /// </summary>
        const string Template="# Bonus values are fractions of the relevant base. TrustAndBond applies the same maximum to each stat.\n"
          +"ConfigVersion: 1\nDefaults:\n  Enabled: true\n  StackingMode: Additive\n  StarScalingBlend: 0.25\n  Domestication:\n    HealthBonus: 0.50\n    DamageBonus: 0.20\n    MovementSpeedBonus: 0.00\n    AttackSpeedBonus: 0.00\n"
          +"  TamingSkill:\n    Enabled: true\n    ReferenceLevel: 100\n    MaxHealthBonus: 0.50\n    MaxDamageBonus: 0.25\n    MaxMovementSpeedBonus: 0.00\n    MaxAttackSpeedBonus: 0.00\n"
          +"  Leadership:\n    Enabled: true\n    ReferenceLevel: 100\n    MaxHealthBonus: 0.00\n    MaxDamageBonus: 0.00\n    MaxMovementSpeedBonus: 0.00\n    MaxAttackSpeedBonus: 0.00\n"
          +"  TrustAndBond:\n    Enabled: true\n    MaxHealthBonus: 0.50\n    MaxDamageBonus: 0.25\nStandaloneXP:\n  Multiplier: 1\n  Completion: 10\n  Progress: 0.25\n  Feeding: 0.5\n  Breeding: 2\nCreatures: {}\n# Replace Creatures: {} with a mapping to customize. Example:\n# Creatures:\n#   Neck:\n#     Domestication:\n#       HealthBonus: 0.75\n#   Wolf_cub:\n#     TamingSkill:\n#       MaxDamageBonus: 0\n";
    }

    internal sealed class TamedProgressionRules {
        internal TamedStatProfile Defaults=TamedStatProfile.Default;
        /// <summary>
        /// Ordinal comparison makes prefab keys case-sensitive.
        /// </summary>
        internal readonly System.Collections.Generic.Dictionary<string,TamedStatProfile> Overrides=new System.Collections.Generic.Dictionary<string,TamedStatProfile>(StringComparer.Ordinal);
        internal float XpMultiplier=1,CompletionXp=10,ProgressXp=0.25f,FeedingXp=0.5f,BreedingXp=2;
        /// <summary>
        /// Looks up the exact name first, then the adult name, then falls back to Defaults with
        /// preset null. For example, if only Wolf is overridden, Profile("Wolf_cub","Wolf") returns
        /// Wolf's profile with preset "Wolf".
        /// </summary>
        internal TamedStatProfile Profile(string name,string adult,out string preset) {
            if(Overrides.TryGetValue(name,out var found)) { preset=name; return found; }
            if(adult!=null && Overrides.TryGetValue(adult,out found)) { preset=adult; return found; }
            preset=null; return Defaults;
        }
    }

    /// <summary>
    /// Each field is a fraction of the matching base stat, so 0.5 Health means half the base health
    /// added.
    /// </summary>
    internal struct StatBonus {
        internal float Health,Damage,Movement,AttackSpeed;
        internal StatBonus(float health,float damage,float movement=0,float attackSpeed=0) { Health=health; Damage=damage; Movement=movement; AttackSpeed=attackSpeed; }
        internal StatBonus Scale(float factor)=>new StatBonus(Health*factor,Damage*factor,Movement*factor,AttackSpeed*factor);
    }
    /// <summary>
    /// A disabled skill yields zero. Otherwise Maximum is scaled by level/Reference clamped to
    /// 0..1: with Reference 100 and Maximum.Health 0.5, level 50 gives 0.25, and level 150 gives
    /// the full 0.5.
    /// </summary>
    internal struct SkillBonus { internal bool Enabled; internal float Reference; internal StatBonus Maximum; internal StatBonus At(float level)=>Enabled?Maximum.Scale(TamedStatRules.Factor(level,Reference)):new StatBonus(); }
    internal struct TamedStatProfile {
        internal bool Enabled,LoyaltyEnabled; internal float StarScalingBlend; internal StatBonus Domestication,Loyalty;
        internal SkillBonus Taming,Leadership;
        /// <summary>
        /// A property, so each read builds a fresh value. Leadership is enabled but has an all-zero
        /// maximum, so by default it adds nothing.
        /// </summary>
        internal static TamedStatProfile Default=>new TamedStatProfile{ Enabled=true, StarScalingBlend=.25f, Domestication=new StatBonus(.5f,.2f), Taming=new SkillBonus{Enabled=true,Reference=100,Maximum=new StatBonus(.5f,.25f)}, Leadership=new SkillBonus{Enabled=true,Reference=100}, LoyaltyEnabled=true, Loyalty=new StatBonus(.5f,.25f,.1f,.1f) };
    }
    /// <summary>
    /// Keeps each source of bonus separate so they can be shown individually. Health and Damage sum
    /// all five sources, and no speed totals are computed here.
    /// </summary>
    internal readonly struct TamedStatBreakdown {
        internal readonly StatBonus Domestic,Taming,Leadership,Trust,Bond;
        internal TamedStatBreakdown(StatBonus domestic,StatBonus taming,StatBonus leadership,StatBonus trust,StatBonus bond){Domestic=domestic;Taming=taming;Leadership=leadership;Trust=trust;Bond=bond;}
        internal float Health=>Domestic.Health+Taming.Health+Leadership.Health+Trust.Health+Bond.Health;
        internal float Damage=>Domestic.Damage+Taming.Damage+Leadership.Damage+Trust.Damage+Bond.Damage;
    }
    internal static class TamedStatRules {
        internal static bool Finite(float value)=>!float.IsNaN(value) && !float.IsInfinity(value);
        /// <summary>
        /// Clamps value/reference to 0..1 and returns 0 for non-finite inputs or a non-positive
        /// reference. For example, 250/100 gives 1 and -5/100 gives 0.
        /// </summary>
        internal static float Factor(float value,float reference) { return Finite(value) && Finite(reference) && reference>0 ? Math.Max(0,Math.Min(1,value/reference)) : 0; }
        internal static TamedStatBreakdown Calculate(TamedStatProfile profile,float taming,float leadership,float trust,float bond=0,bool socialOnly=false,bool trustEnabled=true,bool bondEnabled=true) {
            // A disabled profile gives the default breakdown, which is zero in every source.
            if(!profile.Enabled) return new TamedStatBreakdown();
            // Bond is measured out of 100. A profile with Loyalty disabled, or bondEnabled false,
            // gives no Bond bonus.
            float factor=profile.LoyaltyEnabled && bondEnabled ? Factor(bond,100) : 0;
            // socialOnly keeps only Trust and Bond. Trust scales all four Loyalty fields by
            // trust/100. Bond reuses Loyalty health and damage but fixed speeds: at bond 60 with
            // defaults it gives health 0.3, damage 0.15, movement 0.06 and attack speed 0.03.
            return new TamedStatBreakdown(
                socialOnly ? new StatBonus() : profile.Domestication,
                socialOnly ? new StatBonus() : profile.Taming.At(taming),
                socialOnly ? new StatBonus() : profile.Leadership.At(leadership),
                profile.LoyaltyEnabled && trustEnabled ? profile.Loyalty.Scale(Factor(trust,100)) : new StatBonus(),
                new StatBonus(profile.Loyalty.Health*factor,profile.Loyalty.Damage*factor,.1f*factor,.05f*factor));
        }
        /// <summary>
        /// Caps saved at 100, subtracts loss only for days beyond the grace period, and floors the
        /// result at 0. For example, saved 80, 5 days away, 3 grace days and 5 loss per day gives
        /// 70.
        /// </summary>
        internal static float BondAfterAbsence(float saved,double daysAway,float graceDays,float dailyLoss)
            => (float)Math.Max(0,Math.Min(100,(double)saved)-Math.Max(0,daysAway-graceDays)*dailyLoss);
        /// <summary>
        /// If a bonus was applied and the maximum still equals the last total written, the bonus is
        /// removed to get the underlying value, with a floor of 1: current 150, lastTotal 150,
        /// applied 50 gives 100. Any other current value is returned unchanged.
        /// </summary>
        internal static float NativeMaximum(float current,float lastTotal,float applied)
            => applied>0 && current==lastTotal ? Math.Max(1,current-applied) : current;
        /// <summary>
        /// Tolerance is 0.0001 or 0.001% of the larger magnitude, whichever is larger: 1000 and
        /// 1000.005 count as equal because the tolerance there is 0.01.
        /// </summary>
        internal static bool SameMaximum(float a,float b) { return Finite(a) && Finite(b) && Math.Abs(a-b)<=Math.Max(.0001f,Math.Max(Math.Abs(a),Math.Abs(b))*.00001f); }
        /// <summary>
        /// A maximum is flagged when it is non-finite or not positive, or when it exceeds 1024
        /// times a positive reference: 300000 against 200 gives a ratio of 1500.
        /// </summary>
        internal static bool RunawayMaximum(float maximum,float reference) { return !Finite(maximum) || maximum<=0f || (reference>0f && maximum/reference>1024f); }
        /// <summary>
        /// True only when current is clearly above dordetorTotal, zephyrBase matches dordetorTotal,
        /// and current matches zephyrTotal: for example 200, 150, 150 and 200.
        /// </summary>
        internal static bool ZephyrFeedback(float current,float dordetorTotal,float zephyrBase,float zephyrTotal) { return zephyrBase>0f && current>dordetorTotal && !SameMaximum(current,dordetorTotal) && SameMaximum(zephyrBase,dordetorTotal) && SameMaximum(current,zephyrTotal); }
        /// <summary>
        /// Positive infinite health counts as full. Otherwise health is measured against
        /// oldMaximum, or against next when oldMaximum is unusable.
        /// </summary>
        internal static float RecoveredHealthFraction(float health,float oldMaximum,float next)
            => float.IsPositiveInfinity(health) ? 1f : HealthFraction(health,Finite(oldMaximum) && oldMaximum>0f ? oldMaximum : next);
        internal static float BlendedBaseline(float zeroStar,float scaled,float blend) {
            // An invalid or negative scaled value falls back to zeroStar.
            if(!Finite(scaled) || scaled<0) return zeroStar;
            // Blend is clamped to 0..1 through Factor: zeroStar 100, scaled 150 and blend 0.25
            // give 112.5.
            return zeroStar+(scaled-zeroStar)*Factor(blend,1);
        }
        internal static float HealthFraction(float health,float maximum) {
            // Non-finite health, including positive infinity, gives 0 here, which is why
            // RecoveredHealthFraction handles infinity first.
            if(health<=0 || !Finite(health)) return 0;
            // A missing or invalid maximum treats any positive health as full.
            if(!Finite(maximum) || maximum<=0) return 1;
            return Math.Min(1,health/maximum);
        }
    }
}
