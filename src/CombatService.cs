/*
 * Runs the server-side rules for two-team matches in which each player controls two bodies: every
 * client report goes through Update, which advances the match clock, checks the reported positions
 * and shots, applies damage, bomb and ability actions, and returns a per-viewer snapshot. Each
 * Match is kept in a dictionary by match id and holds Player records, the bomb Objective and a
 * list of AbilityCast records. Advance and AdvanceAbilities step these records forward on each
 * call. Ability commands pass through SafeUpdateAbilities into UpdateAbilities, and zone contacts
 * pass through UpdateZoneContacts. Snapshot, AbilityZones and AbilityEntityBatch build the output,
 * with time taken from the caller's millisecond value now.
 */
namespace SpectreEasy {
  using System;
  using System.Collections.Generic;
  using System.Text;

  /// <summary>Authoritative round rules and ballistics for equipped-weapon matches.</summary>
  public sealed class CombatService {
    /// <summary>
    /// catalog maps weapon names to entries whose "rate" sets the fire cadence and whose "damage"
    /// list is the distance ladder. abilityCatalog maps item names to definitions; with no
    /// abilityJson it stays empty, so every "start" command is refused and the snapshot reports
    /// abilityCatalogReady 0.
    /// </summary>
    private readonly Dictionary<string, object> catalog, abilityCatalog;
    /// <summary>
    /// Matches keyed by match id. Update refuses to create more than 128, and only RetireCompleted
    /// removes them.
    /// </summary>
    private readonly Dictionary<string, Match> matches = new Dictionary<string, Match>();
    /// <summary>
    /// Last log time per "playerId|reason" key, used by Refuse to write at most one line per key
    /// every 2 s. refusedGate is held around both this map and the file append.
    /// </summary>
    private readonly Dictionary<string, long> refusedAt = new Dictionary<string, long>();
    private readonly object refusedGate = new object();
    /// <summary>
    /// Path of the refusal log, written as one JSON object per line; null turns logging off.
    /// </summary>
    public string RefusalFile;
    /// <summary>
    /// PutDownWeaponsMs is a 1000 ms window used in several places: weapons stop 1 s before the
    /// post-round deadline, players not seen for over 1 s are skipped as targets, a dropped bomb
    /// cannot be picked up for 1 s, and clones and reflections wind down for 1 s. FlightMs (6000)
    /// bounds how long a throw is shown in flight, how long a seeker can attach, how long a moved
    /// clone origin stays usable, and the anchor extension after a death.
    /// </summary>
    private const long PutDownWeaponsMs = 1000, FlightMs = 6000;
    /// <summary>
    /// Two-dimensional offsets, one row per pellet index, in units of the spread tangent along the
    /// right and up axes built in PelletRays. There are 15 rows, so a shotgun's pellet count must
    /// not exceed 15.
    /// </summary>
    private static readonly double[][] PelletOffsets = new double[][] {
      new double[]{0.14383161,-0.1410079}, new double[]{-0.87201624,-0.39906216}, new double[]{0.90558609,-0.76890725},
      new double[]{-0.094184101,-0.9293887}, new double[]{0.34495938,0.2938776}, new double[]{-0.81588581,0.45771432},
      new double[]{-0.71544232,-0.82912464}, new double[]{-0.38277543,0.27676845}, new double[]{0.92484398,0.75648379},
      new double[]{0.44323325,-0.92511554}, new double[]{0.53742981,-0.4737342}, new double[]{-0.26496911,-0.41893023},
      new double[]{0.79197514,0.19090188}, new double[]{-0.2418884,0.99706507}, new double[]{0.19984126,0.78641367}
    };
    /// <summary>
    /// Shotgun weapon name to {pellet count, full cone angle in degrees}. PelletRays halves the
    /// angle before taking its tangent, and any weapon missing here fires a single ray.
    /// </summary>
    private static readonly Dictionary<string, double[]> Shotguns = new Dictionary<string, double[]> {
      {"weapon_shotgun_heavy", new double[]{15, 5.52}}, {"weapon_shotgun_auto", new double[]{12, 4.98}}
    };
    /// <summary>
    /// Site centres and half-extents used by InsideSite on maps other than Metro_P. The z test
    /// first lowers the player's reported height by 84.
    /// </summary>
    private static readonly double[][] Sites = new double[][] { new double[]{3295,2155,0}, new double[]{3505,-6600,90} };
    private static readonly double[][] Extents = new double[][] { new double[]{550,490,100}, new double[]{560,550,100} };
    /// <summary>
    /// Bomb spawn for maps other than Metro_P. BeginObjective clones it each round, so later writes
    /// to the bomb position never change this array.
    /// </summary>
    private static readonly double[] BombStart = new double[]{-4533,-1200,-97.44};
    /// <summary>
    /// Convex volumes used only by SecurityBreached, each given as planes {nx, ny, nz, d}. A point
    /// is inside a volume when nx*x + ny*y + nz*z &lt;= d + 0.05 holds for every plane of that
    /// volume, and inside the set when any one volume contains it.
    /// </summary>
    private static readonly double[][][] SecurityVolumes = new double[][][] {
      new double[][]{new double[]{0,-1,-0,-2120},new double[]{0,0,1,580},new double[]{-1,0,-0,920},new double[]{1,-0,0,1080},new double[]{0,0,-1,0},new double[]{0,1,-0,2680}},
      new double[][]{new double[]{0,1,-0,2120},new double[]{0,0,1,580},new double[]{1,0,0,1080},new double[]{-1,-0,-0,580},new double[]{0,0,-1,0},new double[]{0,-1,-0,-1420}},
      new double[][]{new double[]{0,-1,-0,-960.0001221},new double[]{0,0,1,580},new double[]{-0.9999999942,-0,0.0001077586201,580.0624966},new double[]{0.999999985,-0.0001358695992,-0.0001077586191,879.8070519},new double[]{1,-0,-0,880},new double[]{0,0,-1,0},new double[]{-0.9999999908,0.0001358696,0,580.1929295},new double[]{0,1,-0,1420}},
      new double[][]{new double[]{0,-1,-0,-517.5},new double[]{0,0,1,580},new double[]{-1,0,-0,920},new double[]{1,9.126752336e-07,-4.209321121e-07,-299.9995277},new double[]{0,0,-1,0},new double[]{0,1,-0,785}},
      new double[][]{new double[]{-0,1,-0,960.0001221},new double[]{0.9999999841,0.0001785713012,-0,-299.8598167},new double[]{-0,-0,-1,-0},new double[]{0,0,1,580},new double[]{-1,0,-0,580},new double[]{-0,-1,-0,-785}},
      new double[][]{new double[]{-0,1,-0,960.0001221},new double[]{0.06238434282,-0.9980521999,0,-956.8844926},new double[]{-0,-0,-1,-0},new double[]{0,0,1,580},new double[]{-0.9999987793,-0.001562498093,-0,298.5308854}},
      new double[][]{new double[]{-0,1,-0,517.5},new double[]{1,0,-0,-300},new double[]{-0,-0,-1,-0},new double[]{0,0,1,580},new double[]{-1,0,-0,580},new double[]{-0,-1,-0,-20}},
      new double[][]{new double[]{-1,-0,0,300},new double[]{0,1,0,390},new double[]{0,-0,-1,-0},new double[]{-0,0,1,580},new double[]{0,-1,0,-20},new double[]{1,-0,0,10.00012207}},
      new double[][]{new double[]{0,-1,-0,1519.999987},new double[]{0,0,1,580.0000763},new double[]{-1,0,-0,5760},new double[]{1,-0,0,-1490},new double[]{0,0,-1,119.9999237},new double[]{5.71757904e-08,1,0,2679.968434}},
      new double[][]{new double[]{-0,-0,1,580.0000763},new double[]{-1,0,0,1490},new double[]{0,-1,-0,99.99998665},new double[]{-0,1,0,2679.968519},new double[]{1,0,0,-920},new double[]{-0,-0,-1,119.9999237}},
      new double[][]{new double[]{1,-0,-0,-1290},new double[]{1.392066116e-05,6.043084777e-08,0.9999999999,579.9193965},new double[]{2.184703579e-07,-1,-1.395213676e-06,5189.998896},new double[]{0,1,0,-3674.999987},new double[]{-0,-0,-1,119.9999237},new double[]{-1,-0,1.395089833e-06,5759.999833}},
      new double[][]{new double[]{-0,1,-0,-1519.999987},new double[]{0,0,-1,119.9999237},new double[]{-1,-0,0,5760},new double[]{1,0,-0,-1610},new double[]{0,0,1,580.0000763},new double[]{0,-1,-0,3674.999987}},
      new double[][]{new double[]{-1,-0,0,1290},new double[]{0,1,0,-3674.999987},new double[]{0,-0,-1,119.9999237},new double[]{-0,0,1,580.0000763},new double[]{0,-1,0,5142.499987},new double[]{1,-0,0,490}},
      new double[][]{new double[]{1,-2.180070261e-07,-0,1434.999647},new double[]{0,-1,0,-1620},new double[]{-0,0,-1,-300},new double[]{0,-0,1,580},new double[]{8.802815354e-05,0.9999999961,-2.724783751e-08,1900.095055},new double[]{-1,-0,0,-1080}},
      new double[][]{new double[]{1,8.718918798e-08,-2.375716836e-15,1435.000227},new double[]{0,-0,-1,-300},new double[]{-0,1,-0,2600},new double[]{-0.0001157407138,-0.9999999933,2.724783743e-08,-1900.134817},new double[]{0,0,1,580},new double[]{-1,0,0,-1165}},
      new double[][]{new double[]{0,1,-0,2080},new double[]{0,0,1,580},new double[]{1,-0,0,2080},new double[]{-1,0,-0,-1510},new double[]{0,0,-1,-300},new double[]{-0,-1,-0,-1880}},
      new double[][]{new double[]{-0,-1,-0,-2080},new double[]{-1,0,0,-1765},new double[]{-0,-0,-1,-300},new double[]{0,0,1,580},new double[]{1,0,0,2032.5},new double[]{-0,1,-0,2600}},
      new double[][]{new double[]{-1,-0,-0,-1435},new double[]{0,-1,0,-2340},new double[]{-0,-0,1,580},new double[]{0,0,-1,-300},new double[]{0,1,0,2600},new double[]{1,-0,-0,1765}}
    };
    /// <summary>
    /// The 27 item names that a "start" command may use. Snapshot sends this list to clients, and
    /// catalogReady compares the ability catalog's size with the same count.
    /// </summary>
    private static readonly HashSet<string> SupportedAbilities = new HashSet<string> {
      "Equippable_Soldier_Adrenaline", "Equippable_Guardian_Heal_TS", "Equippable_Remnant_Forcefield", "Equippable_Molotov",
      "Equippable_Guardian_ToxinGrenade", "Equippable_Duality_SmokeGrenade", "Equippable_Soldier_Flash", "Equippable_Soldier_Splinter",
      "Equippable_AR_DistortionField", "Equippable_Duality_SlowTrap", "Equippable_Guardian_Shield_TS", "Equippable_Trapper_ProxMine",
      "Equippable_Kit8_Primary", "Equippable_Kit8_Secondary", "Equippable_AR_Wall", "Equippable_Kit8_Tertiary", "Equippable_AR_Clone",
      "Equippable_Trapper_Sentry", "Equippable_Remnant_PrepWall", "Equippable_LightWall", "Equippable_Trapper_PulseScan",
      "Equippable_Recon_Heartbeat", "Equippable_Reflection", "Equippable_Recon_Reveal", "Equippable_Momentum_Seeker",
      "Equippable_Recon_Flash", "Equippable_Remnant_SiphonWave"
    };

    /// <summary>
    /// Parses both catalogs once with Transport.Parse. A parse failure is thrown out of the
    /// constructor, because nothing here catches it.
    /// </summary>
    public CombatService(string json, string abilityJson = null) {
      catalog = Transport.Parse(json);
      abilityCatalog = abilityJson == null ? new Dictionary<string, object>() : Transport.Parse(abilityJson);
    }

    /// <summary>
    /// Accepts only a boxed int, long or decimal within [min, max] that has no fractional part. Any
    /// other type, such as a double, throws ArgumentException even when its value is whole. Callers
    /// rely on that throw: in Update and SafeUpdateAbilities it stops the rest of the report,
    /// although changes already made stay in place. Example: Integer(3L,0,1) throws, while
    /// Integer(1m,0,1) returns 1.
    /// </summary>
    private static int Integer(object value, int min, int max){
      if(!(value is int || value is long || value is decimal)) throw new ArgumentException();
      decimal n=Convert.ToDecimal(value);
      if(n<min||n>max||n!=decimal.Truncate(n)) throw new ArgumentException();
      return (int)n;
    }

    /// <summary>
    /// Requires a list of exactly three finite numbers, each with an absolute value of at most max.
    /// With max = 1, used for directions, this bounds each component but not the length, so callers
    /// check the length separately.
    /// </summary>
    private static double[] Vector(object value, double max){
      System.Collections.IList a=value as System.Collections.IList;
      if(a==null||a.Count!=3) throw new ArgumentException();
      double[] v=new double[3];
      for(int i=0;i<3;i++){
        if(!(a[i] is int)&&!(a[i] is long)&&!(a[i] is decimal)&&!(a[i] is double)) throw new ArgumentException();
        v[i]=Convert.ToDouble(a[i]);
        if(double.IsNaN(v[i])||double.IsInfinity(v[i])||Math.Abs(v[i])>max) throw new ArgumentException();
      }
      return v;
    }

    /// <summary>
    /// Euclidean distance between two points. Passing new double[3] as b gives the length of a.
    /// </summary>
    private static double Distance(double[] a, double[] b){
      double s=0;
      for(int i=0;i<3;i++) s+=(a[i]-b[i])*(a[i]-b[i]);
      return Math.Sqrt(s);
    }

    /// <summary>
    /// Starts round number round in phase 3, the 40 s buy phase. Both bodies return to 100 health
    /// and 0 armor, and shot timing, lag history and sight are cleared. Positions, scores and kill
    /// counts carry over. The bomb and all ability state are then reset.
    /// </summary>
    private static void Begin(Match m, int round, long now){
      m.Round=round; m.Winner=-1; m.Reason=0; m.Phase=3; m.Deadline=now+40000;
      foreach(Player p in m.Players.Values){p.Health=new int[]{100,100};p.Armor=new int[2];p.LastShotAt=0;p.History.Clear();p.Sight.Clear();p.SightAt=0;}
      BeginObjective(m);
      BeginAbilityRound(m);
    }
    /// <summary>
    /// Acts only during phase 4, so the first call in a round decides the winner and later calls
    /// that round do nothing. Callers pass reason 1 for a timeout, 2 for elimination, 3 for an
    /// explosion and 4 for a defuse. The post-round phase 5 lasts 7 s.
    /// </summary>
    private static void End(Match m, int winner, long now, int reason=1){if(m.Phase!=4) return;m.Winner=winner;m.Reason=reason;m.Score[winner]++;m.Phase=5;m.Deadline=now+7000;}
    /// <summary>
    /// A shot counts when both the server and the client are in phase 4, or during phase 5 (with
    /// the client reporting 4 or 5) until 1 s before phase 5 ends. Example: End at now = 10000 sets
    /// the deadline to 17000, so shots are accepted while now &lt; 16000.
    /// </summary>
    private static bool WeaponsLive(Match m,int phase,long now){
      return (m.Phase==4&&phase==4)||(m.Phase==5&&(phase==4||phase==5)&&now<m.Deadline-PutDownWeaponsMs);
    }
    /// <summary>
    /// Moves the round through its phases. Buy ends when its deadline passes, and 120000 is added
    /// to the old deadline, so a late call does not lengthen the live phase. Objective and
    /// abilities advance before the timeout check, so a fuse or ability kill in the same step ends
    /// the round first.
    /// </summary>
    private static void Advance(Match m, long now){
      m.Now=now;
      if(m.Phase==3&&now>=m.Deadline){m.Phase=4;m.Deadline+=120000;}
      AdvanceObjective(m,now);
      AdvanceAbilities(m,now);
      // On timeout the defending team wins, unless the bomb is planted or being defused. In that
      // case the round keeps running until the fuse or the defuse settles it.
      if(m.Phase==4&&now>=m.Deadline&&m.Bomb.Stage!="planted"&&m.Bomb.Stage!="defusing") End(m,1-Offense(m),now);
      if(m.Phase==5&&now>=m.Deadline){
        // The match ends after round index 11 (the twelfth round) or once either team has 7 wins.
        // Example: after round 9 with a score of 7-3, phase 6 starts with MatchWinner 0; an even
        // score gives -1. Phase 6 lasts 15 s, and RetireCompleted can drop the match 5 s after
        // that.
        if(m.Round+1>=12||Math.Max(m.Score[0],m.Score[1])>=7){
          m.MatchWinner=m.Score[0]==m.Score[1]?-1:(m.Score[0]>m.Score[1]?0:1);
          m.Phase=6;m.Deadline=now+15000;
        } else Begin(m,m.Round+1,now);
      }
    }

    /// <summary>
    /// Models the target as a vertical segment through p with half-height 76 (48 when crouched),
    /// swept by a radius of 48; 2304 is 48 squared. Four fixed-point steps alternate between
    /// projecting the point at height z onto the ray (t clamped to at least 0) and clamping z back
    /// onto the segment. The result is the entry distance along the ray, or infinity on a miss.
    /// head is set when the closest point lies in the top 22 units of the segment.
    /// </summary>
    private static double Ray(double[] o,double[] d,double[] p,bool crouched,out bool head){
      double r=crouched?48:76,z=Math.Max(p[2]-r,Math.Min(p[2]+r,o[2]));
      double t=0;
      for(int i=0;i<4;i++){
        t=Math.Max(0,(p[0]-o[0])*d[0]+(p[1]-o[1])*d[1]+(z-o[2])*d[2]);
        z=Math.Max(p[2]-r,Math.Min(p[2]+r,o[2]+t*d[2]));
      }
      double x=p[0]-(o[0]+t*d[0]),y=p[1]-(o[1]+t*d[1]),h=z-(o[2]+t*d[2]),sq=x*x+y*y+h*h;
      head=z>p[2]+r-22;
      return sq<=2304?Math.Max(0,t-Math.Sqrt(2304-sq)):double.PositiveInfinity;
    }
    /// <summary>
    /// Lag compensation: tests the target's current pose and every history pose no older than 250
    /// ms, then keeps the nearest hit distance with its own head flag. With at most 8 history
    /// entries, this is at most nine ray tests per pellet.
    /// </summary>
    private static double HitDistance(Player target,int body,double[] origin,double[] dir,long now,out bool head){
      double best=Ray(origin,dir,target.Position[body],target.Crouched[body],out head);
      foreach(History h in target.History){
        if(now-h.At>250) continue;
        bool ghostHead;
        double distance=Ray(origin,dir,h.Position[body],h.Crouched[body],out ghostHead);
        if(distance<best){best=distance;head=ghostHead;}
      }
      return best;
    }
    /// <summary>
    /// Turns one aim direction into one ray per pellet. A shotgun builds a horizontal right axis
    /// perpendicular to dir, then up = right × dir; a vertical aim, where right would have zero
    /// length, falls back to right = (0,1,0). Each pellet moves the aim by spread × its offset
    /// along those axes and is normalised. Example: the heavy shotgun has spread tan(2.76°) ≈
    /// 0.048, so an offset of 1.0 tilts its pellet by about 2.76°.
    /// </summary>
    private static System.Collections.Generic.List<double[]> PelletRays(string weapon,double[] dir){
      System.Collections.Generic.List<double[]> rays=new System.Collections.Generic.List<double[]>();
      double[] shotgun;
      if(!Shotguns.TryGetValue(weapon,out shotgun)){rays.Add(dir);return rays;}
      double[] up=new double[]{0,0,1},right=new double[]{dir[1],-dir[0],0};double len=Math.Sqrt(right[0]*right[0]+right[1]*right[1]);
      if(len<0.000001){right=new double[]{0,1,0};len=1;}
      for(int i=0;i<3;i++) right[i]/=len;
      up=new double[]{right[1]*dir[2]-right[2]*dir[1],right[2]*dir[0]-right[0]*dir[2],right[0]*dir[1]-right[1]*dir[0]};
      double spread=Math.Tan((shotgun[1]/2.0)*Math.PI/180);
      for(int p=0;p<(int)shotgun[0];p++){
        double[] ray=new double[3];
        for(int i=0;i<3;i++) ray[i]=dir[i]+spread*(PelletOffsets[p][0]*right[i]+PelletOffsets[p][1]*up[i]);
        double distance=Distance(ray,new double[3]);
        for(int i=0;i<3;i++) ray[i]/=distance;
        rays.Add(ray);
      }
      return rays;
    }

    /// <summary>
    /// Handles one report from playerId. It advances the match, checks the header and both body
    /// poses, merges the roster, takes acks and poses, starts the match once everyone is ready,
    /// then runs sight, armor, objective, abilities and finally up to 16 shots. Malformed fields
    /// raise one of the caught exceptions, which ends processing while keeping the changes already
    /// made. The return is Snapshot's result, or null when the match table is full.
    /// </summary>
    public object Update(string id, Dictionary<string,object> roster, string playerId, object raw, long now, long senderNow){
      // Timers advance even when the rest of the report is rejected, so deadlines pass without
      // valid reports.
      Match existing; if(matches.TryGetValue(id,out existing)) Advance(existing,now);
      Dictionary<string,object> report = raw as Dictionary<string,object>;
      if(report == null) return Snapshot(id,playerId);
      try{
        // A wrong version, a wrong match id or a roster not in "TRAVEL_READY" returns a snapshot
        // with no viewer, so it carries no viewer-only stock, statuses or acked events.
        if(Integer(report["v"],1,1)!=1 || !Equals(report["matchId"],id) || !Equals(roster["phase"],"TRAVEL_READY")) return Snapshot(id);
        int round=Integer(report["round"],0,100),phase=Integer(report["phase"],0,10);
        System.Collections.IList avatars=report["avatars"] as System.Collections.IList, shots=report["shots"] as System.Collections.IList;
        // A report must carry exactly two avatars (one per body) and at most 16 shots.
        if(avatars==null||avatars.Count!=2||shots==null||shots.Count>16) return Snapshot(id);
        double[][] pos=new double[2][]; bool[] crouch=new bool[2]; int[] armor=new int[2];
        // Reads both body poses before the match is touched, so a bad pose rejects the report
        // before any player state changes.
        for(int i=0;i<2;i++){Dictionary<string,object> a=(Dictionary<string,object>)avatars[i];pos[i]=Vector(a["position"],500000);crouch[i]=(bool)a["crouched"];armor[i]=Integer(a["armor"],0,150);}
        Match m;
        if(!matches.TryGetValue(id,out m)){
          // A new match is refused once 128 exist. The method then returns null, not a snapshot.
          if(matches.Count>=128) return null; m=new Match(); matches[id]=m;
        }
        m.Map=roster.ContainsKey("map")?roster["map"] as string:null;
        // Merges the roster. A player is added once with a team of 0 or 1, so later rosters cannot
        // change the team, while the sponsor is re-read on every report. Players who leave the
        // roster are never removed.
        foreach(object value in (System.Collections.IList)roster["players"]){
          Dictionary<string,object> entry=(Dictionary<string,object>)value;
          string pid=(string)entry["playerId"];
          if(!m.Players.ContainsKey(pid)) m.Players[pid]=new Player{Id=pid,Team=Integer(entry["team"],0,1)};
          m.Players[pid].Sponsor=entry.ContainsKey("sponsor")?entry["sponsor"] as string:null;
        }
        Player p;
        if(!m.Players.TryGetValue(playerId,out p)) return Snapshot(id);
        // Event and fire acks only move forward and never beyond the newest id issued, so a client
        // cannot skip items not yet sent.
        if(report.ContainsKey("eventAck")){long ack=Convert.ToInt64(report["eventAck"]);if(ack>=p.EventAck&&ack<=m.EventId)p.EventAck=ack;}
        if(report.ContainsKey("fireAck")){long ack=Convert.ToInt64(report["fireAck"]);if(ack>=p.FireAck&&ack<=m.FireId)p.FireAck=ack;}
        // Only for the "Sponsor_AugmentedReality" sponsor: when the inactive body jumps more than
        // 225 units between reports, its old spot and the time are saved. A passive clone may then
        // start from that spot for up to FlightMs.
        if(round==m.Round&&p.Sponsor=="Sponsor_AugmentedReality"){
          for(int clone=0;clone<2;clone++) if(p.Position[clone]!=null&&pos[clone]!=null&&clone!=p.ActiveBody&&Distance(p.Position[clone],pos[clone])>225){
            p.CloneOrigins[clone]=(double[])p.Position[clone].Clone();p.CloneMovedAt[clone]=now;
          }
        }
        // p.Round and p.Phase are the client's own view. Later checks compare them with m.Round
        // and m.Phase to drop stale actions.
        p.Round=round;p.Phase=phase;p.Position=pos;p.Crouched=crouch;p.Seen=now;
        if(report.ContainsKey("activeBody"))p.ActiveBody=Integer(report["activeBody"],0,1);
        // Keeps the last 8 reported poses for lag compensation in HitDistance, the pulse and
        // sentry tests and the siphon sweep.
        p.History.Add(new History{At=now,Position=pos,Crouched=crouch});if(p.History.Count>8)p.History.RemoveAt(0);
        // Before the match starts, every player must count. After that, only players with a living
        // body do. Each counted player needs phase >= 3 and a report within the last 1500 ms. The
        // result starts round 0 and gates shots and ability commands.
        bool allReady=true;foreach(Player q in m.Players.Values)if((m.Round<0||q.Health[0]>0||q.Health[1]>0)&&(q.Phase<3||q.Seen==0||now-q.Seen>1500))allReady=false;
        if(m.Round<0&&allReady)Begin(m,0,now);
        // Called again so a match that Begin just started also gets m.Now and its phase step.
        Advance(m,now);
        UpdateSight(m,p,report,now);
        // Reported armor is taken only while both sides are in the buy phase; Begin set it to 0
        // beforehand.
        if(round==m.Round&&m.Phase==3&&phase==3) for(int i=0;i<2;i++)p.Armor[i]=armor[i];
        if(round==m.Round&&((m.Phase==3&&phase==3)||(m.Phase==4&&phase==4)))UpdateObjective(m,p,report,now);
        // Abilities run before shots and have their own exception guard, so bad ability data does
        // not stop this report's shots.
        SafeUpdateAbilities(m,p,roster,report,now,senderNow,allReady);
        foreach(object value in shots){
          Dictionary<string,object> shot=value as Dictionary<string,object>; if(shot==null)continue; long n=Convert.ToInt64(shot["id"]);
          // Shot ids must rise within a window of 10000. The ack moves even for shots rejected
          // below, so a resent shot is never applied twice.
          if(n<=p.Ack||n>p.Ack+10000)continue; p.Ack=n;
          if(!allReady||round!=m.Round||!WeaponsLive(m,phase,now))continue;
          if(Integer(shot["round"],0,100)!=round)continue;
          // The shot time must lie within 1500 ms of the client's clock at sending.
          long at=Convert.ToInt64(shot["at"]); if(Math.Abs(senderNow-at)>1500)continue;
          int b=Integer(shot["body"],0,1),targetBody=Integer(shot["targetBody"],0,1);if(p.Health[b]<=0)continue;
          string w=(string)shot["weapon"];object def;if(!catalog.TryGetValue(w,out def))continue;Dictionary<string,object> weapon=(Dictionary<string,object>)def;
          // Minimum gap in ms = 60000 / rate, divided by 1.2 under a reflection buff, and shots
          // closer than 80% of it are dropped. Example: rate 600 gives 100 ms, so the gap must be
          // at least 80 ms; with the buff, 83.3 ms and 66.7 ms. LastShotAt is shared by both
          // bodies and all weapons.
          double cadence=60000.0/Convert.ToDouble(weapon["rate"])/ReflectionFireRate(m,p,b,now);if(p.LastShotAt!=0&&at-p.LastShotAt<cadence*0.8)continue;p.LastShotAt=at;p.Weapon=w;
          double[] origin=Vector(shot["origin"],500000),dir=Vector(shot["dir"],1);double len=Distance(dir,new double[3]);
          // The direction must be a unit vector within 2%, and the muzzle must be within 225 units
          // of the firing body.
          if(Math.Abs(len-1)>0.02||Distance(origin,p.Position[b])>225)continue;
          double max=Convert.ToDouble(shot["maxDistance"]);if(double.IsNaN(max)||double.IsInfinity(max)||max<0||max>100000)continue;
          // The nearest enemy dome or any shield on the aim line cuts the tracer length sent to
          // clients. Fires keeps only the latest 32.
          double blocked=Math.Min(DomeEntry(m,p,origin,dir,now),ShieldEntry(m,origin,dir,now));
          m.Fires.Add(new Dictionary<string,object>{{"id",++m.FireId},{"round",m.Round},{"at",now},{"source",p.Id},{"body",b},{"weapon",w},{"origin",origin},{"dir",dir},{"distance",Math.Min(max,blocked)}});
          if(m.Fires.Count>32)m.Fires.RemoveAt(0);
          // A shot aimed at a device entity goes to DamageAbilityDevice and never also damages a
          // player.
          if(shot.ContainsKey("entity")&&Convert.ToInt64(shot["entity"])>0){
            DamageAbilityDevice(m,p,Convert.ToInt64(shot["entity"]),shot.ContainsKey("entityPart")?Integer(shot["entityPart"],0,3):0,weapon,origin,dir,max,now);
            continue;
          }
          Player target;
          // The target must exist, be on the other team, have that body alive and have reported
          // within 1 s.
          if(!m.Players.TryGetValue((string)shot["target"],out target)||target.Team==p.Team||target.Health[targetBody]<=0||now-target.Seen>PutDownWeaponsMs)continue;
          if(target.Invulnerable[targetBody]>now)continue;
          bool wasHead=false;double hitDistance=double.PositiveInfinity;int damage=0,pellets=0;
          System.Collections.IList ladder=(System.Collections.IList)weapon["damage"];
          // Each pellet is hit-tested on its own. A pellet beyond maxDistance, or stopped by a
          // closer dome or shield, adds nothing.
          foreach(double[] ray in PelletRays(w,dir)){
            double distance=HitDistance(target,targetBody,origin,ray,now,out bool head);
            if(distance>max||DomeBlocks(m,p,origin,ray,distance,now)||ShieldEntry(m,origin,ray,now)<distance)continue;
            // The ladder's "distance" values are compared with the hit distance / 100, and the
            // last tier at or below it wins, so the ladder must be in ascending order. Example:
            // tiers at 0, 20 and 50 with a hit at 3000 units (30) use tier 20.
            Dictionary<string,object> tier=(Dictionary<string,object>)ladder[0];foreach(object damageTier in ladder){Dictionary<string,object> d=(Dictionary<string,object>)damageTier;if(Convert.ToDouble(d["distance"])<=distance/100.0)tier=d;}
            // Damage from all pellets is summed, and any single head hit marks the event as a
            // headshot.
            damage+=(int)Convert.ToDouble(tier[head?"head":"body"]);pellets++;wasHead|=head;hitDistance=Math.Min(hitDistance,distance);
          }
          if(pellets==0)continue;
          // Overheal absorbs first. Armor then takes floor(2/3) of the rest, capped by the
          // remaining armor, and health takes what is left. Example: 30 damage and 50 armor costs
          // 20 armor and 10 health. The shooter's damage stat counts health plus overheal, not
          // armor.
          int overheal=SpendOverheal(target,targetBody,damage);damage-=overheal;
          int quota=Math.Min(target.Armor[targetBody],(int)Math.Floor(damage*0.6666667));target.Armor[targetBody]-=quota;damage-=quota;
          int dealt=Math.Min(target.Health[targetBody],damage);target.Health[targetBody]-=dealt;
          p.Damage+=dealt+overheal;
          // Reaching exactly 0 health counts one kill and one death and refreshes the shooter's
          // reflection buffs.
          if(target.Health[targetBody]==0){p.Kills++;target.Deaths++;ReflectionKill(m,p,now);}
          // The event point is origin + dir × the nearest pellet distance, placed along the aim
          // direction rather than the pellet's own ray. Events keeps only the latest 32.
          m.Events.Add(new Dictionary<string,object>{
            {"id",++m.EventId},{"round",m.Round},{"at",now},{"source",p.Id},{"target",target.Id},{"body",targetBody},{"sourceBody",b},
            {"weapon",w},{"damage",dealt+overheal},{"armor",quota},{"head",wasHead},{"kill",target.Health[targetBody]==0},
            {"origin",origin},{"dir",dir},{"point",new double[]{origin[0]+dir[0]*hitDistance,origin[1]+dir[1]*hitDistance,origin[2]+dir[2]*hitDistance}}
          }); if(m.Events.Count>32)m.Events.RemoveAt(0);
          // Elimination needs every body of the target's team dead. If that team is attacking and
          // the bomb is planted or being defused, the round goes on to the fuse or the defuse.
          bool won=true; foreach(Player q in m.Players.Values)if(q.Team==target.Team&&(q.Health[0]>0||q.Health[1]>0))won=false;
          if(won && (target.Team!=Offense(m)||(m.Bomb.Stage!="planted"&&m.Bomb.Stage!="defusing")))End(m,p.Team,now,2);
        }
      }catch(ArgumentException){}catch(InvalidCastException){}catch(KeyNotFoundException){}catch(OverflowException){}catch(FormatException){}
      return Snapshot(id,playerId);
    }

    /// <summary>
    /// Removes a finished match only once 5 s have passed after its phase-6 deadline, which is 20 s
    /// after the match ended.
    /// </summary>
    public bool RetireCompleted(string id,long now){
      Match match;if(!matches.TryGetValue(id,out match)||match.Phase!=6||now<match.Deadline+5000)return false;
      return matches.Remove(id);
    }

    /// <summary>
    /// Replaces the player's sighting set on every report, so a sighting lasts only until the next
    /// report. A sighting is taken only in the live phase, from a client that agrees on the round
    /// and phase and whose active body is alive. Entries have the form "id:body", at most 12 are
    /// read, and they cover enemy bodies that are alive and within 20000 units.
    /// </summary>
    private static void UpdateSight(Match m, Player p, Dictionary<string,object> report, long now){
      // The spotted list is a temporal observation, not persistent roster knowledge.
      p.Sight.Clear();
      p.SightAt=now;
      object value;
      System.Collections.IList list=report.TryGetValue("spotted",out value)?value as System.Collections.IList:null;
      if(list==null||list.Count>12||m.Phase!=4||p.Round!=m.Round||p.Phase!=4||p.Health[p.ActiveBody]<=0)return;
      foreach(object observation in list){
        Dictionary<string,object> item=observation as Dictionary<string,object>;if(item==null)continue;
        object id,body;Player q;
        if(!item.TryGetValue("playerId",out id)||!(id is string)||!m.Players.TryGetValue((string)id,out q)||q.Team==p.Team||!item.TryGetValue("body",out body))continue;
        int b=Integer(body,0,1);
        if(q.Health[b]>0&&q.Position[b]!=null&&p.Position[p.ActiveBody]!=null&&Distance(q.Position[b],p.Position[p.ActiveBody])<=20000)p.Sight.Add(q.Id+":"+b);
      }
    }

    /// <summary>
    /// Builds the per-viewer view, or null when the match is unknown or not yet started. Events and
    /// fires each hold at most the two oldest items above the viewer's ack, so clients must ack to
    /// receive more. Viewers on the entity protocol get device changes through AbilityEntityBatch
    /// and an empty abilityZones; others get the full AbilityZones list every time.
    /// </summary>
    public object Snapshot(string id,string viewer=null){
      Match m;if(!matches.TryGetValue(id,out m)||m.Round<0)return null;
      System.Collections.Generic.List<object> avatars=new System.Collections.Generic.List<object>();
      Player actor=null;bool reconnect=viewer!=null&&m.Players.TryGetValue(viewer,out actor)&&actor.AbilityEntityProtocol;
      System.Collections.Generic.List<object> spotted=new System.Collections.Generic.List<object>(),security=new System.Collections.Generic.List<object>();
      // An enemy body is shown until the latest SightAt + 350 among the viewer's teammates who
      // currently list it. Those teammates must be alive, in the live phase and fresh in both
      // reports and sight. Example: sighted at 1000 and m.Now = 1200 gives until = 1350, so the
      // body is shown.
      if(actor!=null&&m.Phase==4)foreach(Player q in m.Players.Values) if(q.Team!=actor.Team) for(int body=0;body<2;body++) if(q.Health[body]>0){
        long until=0;
        foreach(Player p in m.Players.Values)if(p.Team==actor.Team&&p.Round==m.Round&&p.Phase==4&&p.Health[p.ActiveBody]>0&&p.Seen+350>m.Now&&p.SightAt+350>m.Now&&p.Sight.Contains(q.Id+":"+body))until=Math.Max(until,p.SightAt+350);
        // The attacking team also keeps the opponent's position live after a breach.
        if(actor.Team==Offense(m) && SecurityBreached(m,q,body)) until=Math.Max(until,Math.Min(m.Deadline-80000,q.Seen+750));
        if(until>m.Now)spotted.Add(new{playerId=q.Id,body=body,until=until});
      }
      // Security marks use ids -1 and -2 so they never collide with status ids, which start at 1.
      // Like status reveals, they share a cap of 12 entries.
      if(actor!=null&&actor.Team==Offense(m)) foreach(Player q in m.Players.Values) for(int body=0;body<2;body++) if(security.Count<12&&SecurityBreached(m,q,body))
        security.Add(new{id=-1-body,source="security",item="SecurityZone",playerId=q.Id,body=body,endsAtMs=Math.Min(m.Deadline-80000,q.Seen+750),wall=true});
      // Adds timed reveals that enemy statuses grant to the viewer's team. The break checks stop
      // both loops once 12 entries exist.
      if(actor!=null&&m.Phase==4)foreach(Player q in m.Players.Values) if(q.Team!=actor.Team){
        foreach(AbilityStatus status in q.Statuses)
          if(status.RevealTeam==actor.Team&&q.Health[status.Body]>0){
            if(security.Count>=12)break;
            security.Add(new{id=status.Id,source=status.RevealSource,item=status.Item,playerId=q.Id,body=status.Body,endsAtMs=status.Ends,wall=status.RevealWall});
            if(security.Count>=12)break;
          }
        if(security.Count>=12)break;
      }
      // Every avatar shows public stats. Stock and statuses go only to the viewer, and drain and
      // overheal show as 0 on a dead body.
      foreach(Player p in m.Players.Values) avatars.Add(new{playerId=p.Id,ack=p.Ack,kills=p.Kills,deaths=p.Deaths,damage=p.Damage,abilityAck=p.AbilityAck,abilityStock=p.Id==viewer?p.AbilityStock:null,abilityStatuses=p.Id==viewer?AbilityStatuses(p):null,bodies=new[]{new{health=p.Health[0],armor=p.Armor[0],drain=p.Health[0]>0?p.DrainCount[0]:0,overheal=p.Health[0]>0?p.OverhealCount[0]:0},new{health=p.Health[1],armor=p.Armor[1],drain=p.Health[1]>0?p.DrainCount[1]:0,overheal=p.Health[1]>0?p.OverhealCount[1]:0}}});
      System.Collections.Generic.List<object> events=new System.Collections.Generic.List<object>();
      long ack=viewer!=null&&m.Players.TryGetValue(viewer,out actor)?actor.EventAck:0;
      foreach(object value in m.Events){Dictionary<string,object> item=(Dictionary<string,object>)value;if(Convert.ToInt64(item["id"])<=ack)continue;events.Add(item);if(events.Count==2)break;}
      System.Collections.Generic.List<object> fires=new System.Collections.Generic.List<object>();long fireAck=viewer!=null&&m.Players.TryGetValue(viewer,out actor)?actor.FireAck:0;
      foreach(object value in m.Fires){Dictionary<string,object> item=(Dictionary<string,object>)value;if(Convert.ToInt64(item["id"])<=fireAck)continue;fires.Add(item);if(fires.Count==2)break;}
      // Ready only when the ability catalog holds exactly 27 entries, the same count as
      // SupportedAbilities.
      bool catalogReady=abilityCatalog.Count==27;System.Collections.Generic.List<string> ready=new System.Collections.Generic.List<string>(SupportedAbilities);
      string session=reconnect?actor.AbilityEntitySession:null;
      object entityBatch=reconnect?AbilityEntityBatch(m,actor):null;
      object zones=reconnect?(object)new object[0]:AbilityZones(m,actor);
      return new{v=1,protocol=2,matchId=id,round=m.Round,phase=m.Phase,deadline=m.Deadline,winner=m.Winner,reason=m.Reason,score=m.Score,
        events=events,fires=fires,avatars=avatars,spotted=spotted,rounds=12,matchWinner=m.MatchWinner,offense=Offense(m),objective=ObjectiveSnapshot(m),
        abilityCatalogReady=catalogReady?1:0,supportedAbilities=ready,security=security,abilityEntityProtocol=reconnect?1:0,abilityEntitySession=session,
        abilityEntities=entityBatch,abilityZones=zones};
    }
    /// <summary>
    /// Applies only on "Greenbelt_P" during the first 40 s of the live phase: the deadline is set
    /// 120 s ahead and the check needs m.Now &lt; Deadline - 80000. Only living, fresh defending
    /// bodies count, and only before the bomb is planted or settled. A body is then breached when
    /// its position lies in any SecurityVolumes entry.
    /// </summary>
    private static bool SecurityBreached(Match m,Player q,int body){
      if(m.Map!="Greenbelt_P"||m.Phase!=4||m.Now>=m.Deadline-80000||q.Team==Offense(m)||q.Round!=m.Round||q.Phase!=4||q.Health[body]<=0||q.Position[body]==null||q.Seen+750<=m.Now||m.Bomb.Stage=="planted"||m.Bomb.Stage=="defusing"||m.Bomb.Stage=="defused"||m.Bomb.Stage=="exploded")return false;
      double[] p=q.Position[body];
      foreach(double[][] volume in SecurityVolumes){
        bool inside=true;
        foreach(double[] plane in volume) if(plane[0]*p[0]+plane[1]*p[1]+plane[2]*p[2]>plane[3]+0.05){inside=false;break;}
        if(inside)return true;
      }
      return false;
    }

    /// <summary>
    /// Team 0 attacks in rounds 0-5 and team 1 in rounds 6-11. Example: round 7 gives 7/6 = 1, and
    /// 1 % 2 = 1.
    /// </summary>
    private static int Offense(Match m){ return (m.Round/6)%2; }
    /// <summary>
    /// Each round starts with the bomb dropped at the map's spawn and no carrier, so an attacker
    /// must pick it up.
    /// </summary>
    private static void BeginObjective(Match m){
      m.Bomb=new Objective{
        Stage="dropped",Position=m.Map=="Metro_P"?new double[]{-3530,-500,-49.999893}:(double[])BombStart.Clone()
      };
    }
    /// <summary>
    /// On "Metro_P", site 1 is a box rotated by 45°: (x, y) is turned with s = √0.5 before the
    /// half-extent test, and z passes when the body's ±84 span overlaps the site's height range.
    /// Other maps use axis-aligned boxes from Sites and Extents, tested at the body height minus
    /// 84. An index outside 0..1 or a null position gives false.
    /// </summary>
    private static bool InsideSite(Match m,int site,double[] center){
      if(site<0||site>=Sites.Length||center==null)return false;
      if(m.Map=="Metro_P"){
        double[] c=site==0?new double[]{2905.0007,4370,-430}:new double[]{4053.427773472235,-4045.149581285992,-50.0000000109018};
        double[] r=site==0?new double[]{570,610,100}:new double[]{515,535,30};
        double x=center[0]-c[0],y=center[1]-c[1];
        if(site==1){double s=Math.Sqrt(0.5),lx=x;x=s*(lx-y);y=s*(lx+y);}
        return Math.Abs(x)<=r[0]&&Math.Abs(y)<=r[1]&&center[2]-84<=c[2]+r[2]&&center[2]+84>=c[2]-r[2];
      }
      return Math.Abs(center[0]-Sites[site][0])<=Extents[site][0]&&Math.Abs(center[1]-Sites[site][1])<=Extents[site][1]&&Math.Abs(center[2]-84-Sites[site][2])<=Extents[site][2];
    }
    /// <summary>
    /// A broken defuse goes back to planted and keeps 3500 ms of progress only if that much had
    /// been reached. Example: stopped at 5200 resumes from 3500, stopped at 3000 resumes from 0. A
    /// broken plant goes back to held with no progress.
    /// </summary>
    private static void CancelHold(Objective b){
      if(b.Stage=="defusing"){b.Stage="planted";b.Progress=b.Progress>=3500?3500:0;}
      else if(b.Stage=="planting"){b.Stage="held";b.Progress=0;}
      b.User=null;b.LastHold=0;b.Started=0;b.HoldPosition=null;b.Revision++;
    }
    /// <summary>
    /// Runs only in the live phase. A hold is cancelled when its user is gone, dead, on the other
    /// body, silent for 750 ms, not re-sent within 750 ms, or has moved more than 70 units from
    /// where the hold began.
    /// </summary>
    private static void AdvanceObjective(Match m,long now){
      Objective b=m.Bomb;if(m.Phase!=4)return;
      Player hold;if(b.User!=null&&(!m.Players.TryGetValue(b.User,out hold)||hold.Health[b.Body]<=0||hold.ActiveBody!=b.Body||now-hold.Seen>750||now-b.LastHold>750||Distance(hold.Position[b.Body],b.HoldPosition)>70))CancelHold(b);
      Player carrier;
      // A held bomb whose carrier has both bodies dead drops where the active body was.
      if(b.Stage=="held"&&b.Carrier!=null&&m.Players.TryGetValue(b.Carrier,out carrier)&&carrier.Health[0]<=0&&carrier.Health[1]<=0){
        b.Position=carrier.Position[carrier.ActiveBody];b.Stage="dropped";b.Carrier=null;b.Revision++;
      }
      // Once the fuse passes, the blast kills every living body within 2800 units, of either team,
      // adding deaths but no kills, and the attackers win with reason 3.
      if((b.Stage=="planted"||b.Stage=="defusing")&&now>=b.Fuse){
        b.Stage="exploded";b.User=null;b.Revision++;
        foreach(Player p in m.Players.Values) for(int body=0;body<2;body++)
          if(p.Position[body]!=null&&Distance(p.Position[body],b.Position)<=2800&&p.Health[body]>0){p.Health[body]=0;p.Deaths++;}
        End(m,Offense(m),now,3);
      }
    }
    /// <summary>
    /// Update calls this only when client and server agree on the round and on a buy or live phase,
    /// so drop and pickup work in the buy phase while plant and defuse need phase 4. Only the
    /// reporting player's active, living body can act.
    /// </summary>
    private static void UpdateObjective(Match m,Player p,Dictionary<string,object> report,long now){
      Objective b=m.Bomb;object value;Dictionary<string,object> o=report.TryGetValue("objective",out value)?value as Dictionary<string,object>:null;if(o==null)return;
      string action=o.ContainsKey("action")?o["action"] as string:null;int body=o.ContainsKey("body")?Integer(o["body"],0,1):p.ActiveBody;
      double[] at=p.Position[body];if(body!=p.ActiveBody||p.Health[body]<=0||at==null)return;
      // The dropper's own ban on picking the bomb back up ends once that body moves more than 225
      // units away.
      if(b.Dropper==p.Id&&body==b.DropBody&&b.Position!=null&&Distance(at,b.Position)>225)b.Dropper=null;
      // A dropped bomb with no position takes its position from the first attacker who reports, 84
      // below that body's height.
      if(b.Stage=="dropped"&&b.Position==null&&p.Team==Offense(m))b.Position=new double[]{at[0],at[1],at[2]-84};
      if(action=="cancel"){if(b.User==p.Id)CancelHold(b);return;}
      // Only the carrier drops it, and any hold is cancelled first. A claimed spot is used only
      // within 300 units of the body; otherwise the bomb lands 84 below it. Pickup is then blocked
      // for 1 s.
      if(action=="drop"&&b.Carrier==p.Id&&(b.Stage=="held"||b.Stage=="planting")){
        if(b.User!=null)CancelHold(b);double[] down=new double[]{at[0],at[1],at[2]-84};
        if(o.ContainsKey("position")){double[] claimed=Vector(o["position"],500000);if(Distance(at,claimed)<=300)down=claimed;}
        b.Stage="dropped";b.Carrier=null;b.Position=down;b.Dropper=p.Id;b.DropBody=body;b.PickupAfter=now+PutDownWeaponsMs;b.Revision++;return;
      }
      // Pickup needs a dropped bomb, the 1 s delay passed, a different player or body from the
      // dropper, the attacking team and a distance of at most 175 units.
      if(action=="pickup"&&b.Stage=="dropped"&&now>=b.PickupAfter&&(b.Dropper!=p.Id||b.DropBody!=body)&&p.Team==Offense(m)&&b.Position!=null&&Distance(at,b.Position)<=175){
        b.Stage="held";b.Carrier=p.Id;b.Dropper=null;b.Revision++;return;
      }
      if(m.Phase!=4)return;
      // Planting needs a continuous hold of 4000 ms. The first valid report starts it, and later
      // reports from the same player, body and site add to Progress. Leaving the site cancels the
      // hold, and anyone else is ignored while it runs.
      if(action=="plant"){
        if(p.Team!=Offense(m)||b.Carrier!=p.Id||(b.Stage!="held"&&b.Stage!="planting"))return;
        int site=Integer(o["site"],0,1);
        if(!InsideSite(m,site,at)){if(b.User==p.Id)CancelHold(b);return;}
        if(b.User==null){b.User=p.Id;b.Body=body;b.Site=site;b.Started=now;b.HoldPosition=(double[])at.Clone();b.Stage="planting";b.Revision++;}
        if(b.User!=p.Id||b.Body!=body||b.Site!=site)return;
        b.Progress=now-b.Started;b.LastHold=now;
        if(b.Progress>=4000L){
          // The bomb is set 48 units below a crouched body, or 84 below a standing one, unless a
          // claimed spot within 225 units is given. The fuse is set to 50 s.
          b.Stage="planted";b.Planter=p.Id;b.Position=new double[]{at[0],at[1],at[2]-(p.Crouched[body]?48:84)};
          if(o.ContainsKey("position")){double[] claimed=Vector(o["position"],500000);if(Distance(at,claimed)<=225)b.Position=claimed;}
          if(o.ContainsKey("yaw")){double yaw=Convert.ToDouble(o["yaw"]);if(!double.IsNaN(yaw)&&!double.IsInfinity(yaw)&&Math.Abs(yaw)<=360)b.Yaw=yaw;}
          b.Carrier=null;b.User=null;b.Progress=0;b.Fuse=now+50000;b.Revision++;
        }
        return;
      }
      // Defenders within 225 units of the bomb may defuse. Started is set back by any kept
      // Progress, so a resumed defuse continues where it stopped.
      if(action=="defuse"){
        if(p.Team==Offense(m)||(b.Stage!="planted"&&b.Stage!="defusing")||b.Position==null||Distance(at,b.Position)>225)return;
        if(b.User==null){b.User=p.Id;b.Body=body;b.Started=now-b.Progress;b.HoldPosition=(double[])at.Clone();b.Stage="defusing";b.Revision++;}
        if(b.User!=p.Id||b.Body!=body)return;
        b.Progress=now-b.Started;b.LastHold=now;
        // If the fuse has already passed, the explosion wins over the defuse. Otherwise 7000 ms of
        // hold defuses the bomb and the defenders win with reason 4.
        if(now>=b.Fuse)AdvanceObjective(m,now);
        else if(b.Progress>=7000){b.Stage="defused";b.User=null;b.Revision++;End(m,1-Offense(m),now,4);}
      }
    }
    private static object ObjectiveSnapshot(Match m){
      Objective b=m.Bomb;return new{stage=b.Stage,carrier=b.Carrier,planter=b.Planter,user=b.User,body=b.Body,site=b.Site,position=b.Position,yaw=b.Yaw,progress=b.Progress,fuse=b.Fuse,revision=b.Revision};
    }
    /// <summary>
    /// Appends one JSON line for a refused ability command, unless RefusalFile is null. Each player
    /// and reason pair is throttled to once per 2 s, the throttle map is cleared above 4096 keys,
    /// and nothing is written once the file reaches 4 MiB. Any exception here is swallowed, so
    /// logging never stops a command loop.
    /// </summary>
    private void Refuse(Player p,string item,string action,string reason){
      if(RefusalFile==null)return;
      try{
        long now=Transport.Now();string key=p.Id+"|"+reason;lock(refusedGate){long last;if(refusedAt.TryGetValue(key,out last)&&now-last<2000)return;
          refusedAt[key]=now;if(refusedAt.Count>4096)refusedAt.Clear();
          System.IO.FileInfo current=System.IO.File.Exists(RefusalFile)?new System.IO.FileInfo(RefusalFile):null;
          if(current!=null&&current.Length>=4194304)return;
          System.IO.File.AppendAllText(RefusalFile,Transport.Json(new Dictionary<string,object>{{"at",DateTime.UtcNow.ToString("o")},{"player",p.Id},{"item",item??""},{"action",action??""},{"reason",reason},{"round",p.Round},{"phase",p.Phase}})+"\n",new UTF8Encoding(false));
        }
      }catch{}
    }
    private static Dictionary<string,object> ObjectMap(object value){return value as Dictionary<string,object>;}
    private static double Number(Dictionary<string,object> d,string key,double fallback=0){
      object value;if(d==null||!d.TryGetValue(key,out value)||value==null)return fallback;
      double n=Convert.ToDouble(value);return double.IsNaN(n)||double.IsInfinity(n)?fallback:n;
    }
    private static string Text(Dictionary<string,object> d,string key){object value;return d!=null&&d.TryGetValue(key,out value)?value as string:null;}
    /// <summary>
    /// countLimit, when present, is clamped to 1..3. Otherwise "OneCountLimit" gives 1,
    /// "TwoCountLimit" gives 2, and anything else gives 3.
    /// </summary>
    private static int AbilityLimit(Dictionary<string,object> definition){
      if(definition.ContainsKey("countLimit"))return Math.Max(1,Math.Min(3,(int)Number(definition,"countLimit")));
      string attribute=Text(definition,"limitAttribute");return attribute=="OneCountLimit"?1:(attribute=="TwoCountLimit"?2:3);
    }
    /// <summary>
    /// Clears every cast and all per-player ability state at each round start, so stock must be
    /// bought again in the next buy phase and no device or status carries over.
    /// </summary>
    private static void BeginAbilityRound(Match m){
      m.Abilities.Clear();
      foreach(Player p in m.Players.Values){p.AbilityStock.Clear();p.AbilityBuyPhaseUses.Clear();p.AbilityReady.Clear();p.AbilityRecharge.Clear();p.ZoneContacts.Clear();p.ZoneTicks.Clear();p.Statuses.Clear();
        p.CloneOrigins=new double[2][];p.CloneMovedAt=new long[2];p.DrainCount=new int[2];p.OverhealCount=new int[2];p.DrainEnds=new long[2];p.OverhealNext=new long[2];p.Invulnerable=new long[2];p.InvulnerableCast=new long[2];p.AbilityEntityAck=p.AbilityEntitySequence=0;p.AbilityEntityConfirmed.Clear();p.AbilityEntityPending.Clear();}
    }
    /// <summary>
    /// Linear interpolation over [x, y] keys in ascending x, holding the end values flat outside
    /// the range. Example: keys (0,10) and (2,20) at t = 0.5 give 12.5.
    /// </summary>
    private static double Curve(System.Collections.IList keys,double t){
      System.Collections.IList prev=(System.Collections.IList)keys[0];if(t<=Convert.ToDouble(prev[0]))return Convert.ToDouble(prev[1]);
      for(int i=1;i<keys.Count;i++){
        System.Collections.IList next=(System.Collections.IList)keys[i];double h=Convert.ToDouble(prev[0]),k=Convert.ToDouble(next[0]);
        if(t<=k){double f=(t-h)/(k-h);return Convert.ToDouble(prev[1])+(Convert.ToDouble(next[1])-Convert.ToDouble(prev[1]))*f;}
        prev=next;
      }
      return Convert.ToDouble(prev[1]);
    }
    /// <summary>
    /// Siphon drain and overheal expire in every phase, but statuses, recharges and casts advance
    /// only during phase 4. A recharge adds one charge per elapsed Period up to Maximum and is
    /// dropped once full. Example: Next 5000, Period 5000, now 12000, stock 0 and Maximum 2 add two
    /// charges.
    /// </summary>
    private static void AdvanceAbilities(Match m,long now){
      foreach(Player p in m.Players.Values) AdvanceSiphonHealth(p,now);
      if(m.Phase!=4)return;
      foreach(Player p in m.Players.Values){
        p.Statuses.RemoveAll(s=>now>=s.Ends||p.Health[s.Body]<=0);
        foreach(string name in new System.Collections.Generic.List<string>(p.AbilityRecharge.Keys)){
          AbilityRecharge stream=p.AbilityRecharge[name];int stock=p.AbilityStock[name];
          while(stream.Next<=now&&stock<stream.Maximum){stock++;stream.Next+=stream.Period;}
          p.AbilityStock[name]=stock;if(stock>=stream.Maximum)p.AbilityRecharge.Remove(name);
        }
      }
      // Walks backwards so RemoveAt does not skip entries. A ping added by a handler lands past
      // the current index and is not visited this pass. The loop stops if damage has ended the
      // round.
      for(int index=m.Abilities.Count-1;index>=0;index--){
        if(m.Phase!=4)break;AbilityCast cast=m.Abilities[index];Player source,target;
        if(!m.Players.TryGetValue(cast.Source,out source)||!m.Players.TryGetValue(cast.Target,out target)){m.Abilities.RemoveAt(index);continue;}
        if(cast.Kind=="stim"&&source.Health[cast.Body]<=0){m.Abilities.RemoveAt(index);continue;}
        // Reveal timeline after placement: "charging" for 1.2 s, "revealing" until 2.2 s, then
        // "windingDown", or "destroyed" once shot down.
        if(cast.Kind=="reveal"&&cast.Position!=null)cast.Stage=cast.Health<=0?"destroyed":(now<cast.PlacedAt+1200?"charging":(now<cast.PlacedAt+2200?"revealing":"windingDown"));
        if(cast.Kind=="reveal"&&cast.Position!=null)AdvanceReconReveal(m,cast,now);
        if(cast.Kind=="seeker"&&cast.Position!=null)AdvanceSeeker(m,cast,now);
        if(cast.Kind=="reconflash"&&cast.Position!=null)AdvanceReconFlash(m,cast,now);
        if(cast.Kind=="siphon"&&cast.Position!=null)AdvanceSiphon(m,cast,now);
        if(cast.Kind=="reflection")AdvanceReflection(m,cast,source,now);
        if(cast.Kind=="pulse"&&cast.Position!=null)AdvancePulse(m,cast,now);
        if(cast.Kind=="sentry"&&cast.Position!=null)cast.Stage=now<cast.PlacedAt+2000?"arming":"armed";
        if(cast.Kind=="mine"&&cast.Position!=null&&now<cast.Ends)AdvanceMine(m,cast,now);
        if(cast.Kind=="zone"&&cast.Position!=null&&now<cast.Ends)AdvanceAbilityZone(m,cast,now);
        if(cast.Kind=="clone"&&cast.Position!=null&&now<cast.Ends){
          if(source.Health[cast.CopyBody]<=0&&cast.Stage!="windingDown"){cast.Stage="windingDown";cast.Ends=Math.Min(cast.Ends,now+PutDownWeaponsMs);}
          // A clone winds down once its active duration is over, or within 1 s once the body it
          // copies dies.
          if(cast.Stage!="windingDown")cast.Stage=now>=cast.PlacedAt+(long)(Number(ObjectMap(cast.Definition["zone"]),cast.Passive?"passiveActiveDuration":"activeDuration")*1000)?"windingDown":"active";
        }
        if(cast.Kind=="dome"&&cast.Position!=null&&now<cast.Ends)cast.Stage=HealingRobotStage(cast,now);
        if(cast.Kind=="healbot"&&cast.Position!=null&&now<cast.Ends){cast.Stage=HealingRobotStage(cast,now);AdvanceHealingRobot(m,cast,now);}
        // Applies at most 128 ticks per call. A stim heals curve(seconds since start) × period on
        // its own body only; a heal adds perTick to both living bodies. Fractions build up in
        // Carry. Health is capped at 100 minus the current siphon drain.
        if(cast.Kind=="stim"||cast.Kind=="heal"){
          int ticks=0;
          while(cast.NextTick<=now&&cast.NextTick<=cast.Ends&&ticks++<128){
            double raw=cast.Kind=="stim"?Curve((System.Collections.IList)cast.Definition["healCurve"],(cast.NextTick-cast.Started)/1000.0)*cast.Period:Number(cast.Definition,"perTick");
            cast.Carry+=raw;int amount=(int)Math.Floor(cast.Carry+0.000001);cast.Carry-=amount;
            for(int b=0;b<2;b++)if((cast.Kind=="heal"||b==cast.Body)&&target.Health[b]>0)target.Health[b]=Math.Min(100-target.DrainCount[b],target.Health[b]+amount);
            cast.NextTick+=(long)Math.Round(cast.Period*1000);
          }
        }
        // A cast is removed once its Ends time passes, including an unplaced throw left past its
        // 15 s window.
        if(now>=cast.Ends)m.Abilities.RemoveAt(index);
      }
    }
    /// <summary>
    /// Takes the ability part of a report: entity protocol acks, zone contacts, buy-phase
    /// inventory, then at most four commands. Command ids follow the same rising-window rule as
    /// shots. Rejections either log through Refuse or skip silently with continue.
    /// </summary>
    private void UpdateAbilities(Match m,Player p,Dictionary<string,object> roster,Dictionary<string,object> report,long now,long senderNow,bool allReady){
      Dictionary<string,object> abilities=ObjectMap(report.ContainsKey("abilities")?report["abilities"]:null);
      if(abilities==null)return;
      if(p.Round==m.Round&&Equals(abilities.ContainsKey("entityProtocol")?abilities["entityProtocol"]:null,1)){
        string session=Text(abilities,"entitySession");
        // A missing or malformed session (8-64 characters of letters, digits or '-') drops the
        // whole ability section, including contacts and commands.
        if(session==null||session.Length<8||session.Length>64||!System.Text.RegularExpressions.Regex.IsMatch(session,"^[a-zA-Z0-9-]+$"))return;
        // A new session restarts the sequence and clears the confirmed and pending entity caches,
        // so the client receives every device again from scratch.
        if(p.AbilityEntitySession!=session){p.AbilityEntitySession=session;p.AbilityEntitySequence=p.AbilityEntityAck=0;p.AbilityEntityConfirmed.Clear();p.AbilityEntityPending.Clear();}
        p.AbilityEntityProtocol=true;long entityAck=Convert.ToInt64(abilities.ContainsKey("entityAck")?abilities["entityAck"]:0);
        // An ack in range confirms each pending update at or below it; an update with a null Value
        // is a deletion and removes the confirmed entry.
        if(entityAck>=p.AbilityEntityAck&&entityAck<=p.AbilityEntitySequence){
          p.AbilityEntityAck=entityAck;
          foreach(AbilityEntityUpdate update in p.AbilityEntityPending)if(update.Sequence<=entityAck){if(update.Value==null)p.AbilityEntityConfirmed.Remove(update.Id);else p.AbilityEntityConfirmed[update.Id]=update.Json;}
          p.AbilityEntityPending.RemoveAll(update=>update.Sequence<=entityAck);
        }
      }
      UpdateZoneContacts(m,p,abilities,now);
      // Buy-phase inventory sets stock to min(requested, limit - uses already spent this buy
      // phase), only for items of the player's sponsor. Example: limit 2, one use spent, requested
      // 3 gives stock 1.
      if(m.Phase==3&&p.Phase==3&&p.Round==m.Round){
        Dictionary<string,object> inventory=ObjectMap(abilities.ContainsKey("inventory")?abilities["inventory"]:null);
        if(inventory!=null&&inventory.Count<=27) foreach(KeyValuePair<string,object> entry in inventory){
          object definition;if(!abilityCatalog.TryGetValue(entry.Key,out definition))continue;
          Dictionary<string,object> def=ObjectMap(definition);
          if(Text(def,"sponsor")!=p.Sponsor)continue;
          int used;p.AbilityBuyPhaseUses.TryGetValue(entry.Key,out used);
          p.AbilityStock[entry.Key]=Math.Max(0,Math.Min(Integer(entry.Value,0,100),AbilityLimit(def)-used));
        }
      }
      System.Collections.IList commands=abilities.ContainsKey("commands")?abilities["commands"] as System.Collections.IList:null;
      if(commands==null||commands.Count>4)return;
      foreach(object value in commands){
        Dictionary<string,object> cmd=ObjectMap(value);if(cmd==null)continue;
        long id=Convert.ToInt64(cmd["id"]);if(id<=p.AbilityAck||id>p.AbilityAck+10000)continue;p.AbilityAck=id;
        string item=Text(cmd,"item"),action=Text(cmd,"action");
        // Commands must match the current round and phase and arrive once everyone is ready, and
        // they are logged as "round_or_phase" otherwise.
        if(!allReady||p.Round!=m.Round||Integer(cmd["round"],0,100)!=m.Round||(m.Phase!=3&&m.Phase!=4)||p.Phase!=m.Phase){Refuse(p,item,action,"round_or_phase");continue;}
        long at=Convert.ToInt64(cmd["at"]);if(Math.Abs(senderNow-at)>1500){Refuse(p,item,action,"late_command");continue;}
        int body=Integer(cmd["body"],0,1);
        // Places an unplaced device started by the same player, item, cast id and body.
        // Non-passive, non-enhanced devices may have travelled at most 6000 units/s since start
        // plus 0.25 s of slack. Example: 0.5 s after start, the spot must be within 4500 units of
        // the origin.
        if(action=="place"){
          long parent=Convert.ToInt64(cmd["cast"]);
          AbilityCast placed=m.Abilities.Find(a=>a.Source==p.Id&&a.Item==item&&a.Id==parent&&a.Body==body&&(a.Kind=="zone"||a.Kind=="flash"||a.Kind=="burst"||a.Kind=="trap"||a.Kind=="shield"||a.Kind=="mine"||a.Kind=="healbot"||a.Kind=="wall"||a.Kind=="dome"||a.Kind=="clone"||a.Kind=="sentry"||a.Kind=="movingwall"||a.Kind=="pulse"||a.Kind=="reflection"||a.Kind=="reveal"||a.Kind=="seeker"||a.Kind=="reconflash"||a.Kind=="siphon")&&a.Position==null&&now<a.Ends);
          if(placed==null){Refuse(p,item,action,"no_cast_to_place");continue;}
          double[] actual=Vector(cmd["position"],500000);
          // A passive clone must land within 150 units of its recorded origin. An enhanced device
          // must land within 225 units horizontally and 3000 vertically of the ping it was tied
          // to.
          if(placed.Kind=="clone"&&placed.Passive&&(p.Health[placed.CopyBody]<=0||placed.CloneOrigin==null||Distance(actual,placed.CloneOrigin)>150))continue;
          if(placed.Enhanced&&(placed.ReflectionDestination==null||Math.Abs(actual[2]-placed.ReflectionDestination[2])>3000||Distance(new double[]{actual[0],actual[1],0},new double[]{placed.ReflectionDestination[0],placed.ReflectionDestination[1],0})>225))continue;
          if(!placed.Passive && !placed.Enhanced && Distance(actual,placed.Origin)>6000*((now-placed.Started)/1000.0+0.25))continue;
          // Traps and shields sit within 550 units of the origin, seekers within 800 units/s plus
          // 225, and siphons within 1750 units/s plus 225.
          if((placed.Kind=="trap"||placed.Kind=="shield")&&Distance(actual,placed.Origin)>550)continue;
          if(placed.Kind=="seeker"&&Distance(actual,placed.Origin)>800L*(now-placed.Started)/1000.0+225)continue;
          if(placed.Kind=="siphon"&&Distance(actual,placed.Origin)>1750L*(now-placed.Started)/1000.0+225)continue;
          // Each burst part 1..8 may be placed once and becomes its own cast sharing the parent's
          // Id. The parent stays unplaced, so further parts can follow until it expires.
          if(placed.Kind=="burst"){
            int part=Integer(cmd["part"],1,8);if(!placed.Parts.Add(part))continue;
            m.Abilities.Add(new AbilityCast{Source=placed.Source,Target=placed.Target,Item=placed.Item,Kind="burst",Body=placed.Body,Id=placed.Id,Started=now,Ends=now+(long)(Number(ObjectMap(placed.Definition["zone"]),"duration")*1000),Definition=placed.Definition,Position=actual,ZoneId=++m.AbilityZoneId});continue;
          }
          // A wall needs 2..maxPoints points, each at most 250 units from the previous one, a
          // total length of at most maxLength, and a first point within 550 units of the origin
          // that matches position within 1 unit.
          if(placed.Kind=="wall"){System.Collections.IList points=cmd.ContainsKey("points")?cmd["points"] as System.Collections.IList:null;Dictionary<string,object> wz=ObjectMap(placed.Definition["zone"]);if(points==null||points.Count<2||points.Count>Number(wz,"maxPoints"))continue;double[][] shape=new double[points.Count][];double length=0;bool linked=true;for(int i=0;i<points.Count;i++){shape[i]=Vector(points[i],500000);if(i>0){double s=Distance(shape[i-1],shape[i]);if(s>250)linked=false;length+=s;}}if(!linked||length>Number(wz,"maxLength")||Distance(shape[0],placed.Origin)>550||Distance(shape[0],actual)>1)continue;placed.Points=shape;}
          // A clone copies a catalog weapon and the reported pose flags; aiming implies walking. A
          // passive clone is forced to crouch and puts any older passive clone of that body into a
          // 1 s wind-down.
          if(placed.Kind=="clone"){string weapon=Text(cmd,"weapon");if(weapon==null||!catalog.ContainsKey(weapon))continue;placed.Weapon=weapon;placed.Crouched=Equals(cmd.ContainsKey("crouched")?cmd["crouched"]:null,true);placed.Stage="active";placed.Yaw=Number(cmd,"yaw");placed.ADS=Equals(cmd.ContainsKey("ads")?cmd["ads"]:null,true);placed.Walking=placed.ADS||Equals(cmd.ContainsKey("walking")?cmd["walking"]:null,true);
            if(placed.Passive){placed.Crouched=true;placed.ADS=placed.Walking=false;foreach(AbilityCast old in m.Abilities) if(old!=placed&&old.Kind=="clone"&&old.Passive&&old.Source==p.Id&&old.Body==body&&old.Position!=null){old.Stage="windingDown";old.Ends=Math.Min(old.Ends,now+PutDownWeaponsMs);}}}
          // Without an explicit rotation, only the reported yaw is kept.
          placed.Rotation=cmd.ContainsKey("rotation")?Vector(cmd["rotation"],360):new double[]{0,Number(cmd,"yaw"),0};
          // A shield's yaw must be within ±360. Its four sections each start at sectionHealth, and
          // the owner's earlier placed shield of the same item is removed.
          if(placed.Kind=="shield"){
            double yaw=Number(cmd,"yaw");if(Math.Abs(yaw)>360)continue;placed.Yaw=yaw;
            int sectionHealth=(int)Number(ObjectMap(placed.Definition["zone"]),"sectionHealth");placed.Sections=new int[]{sectionHealth,sectionHealth,sectionHealth,sectionHealth};
            m.Abilities.RemoveAll(a=>a!=placed&&a.Source==placed.Source&&a.Item==placed.Item&&a.Position!=null);
          }
          // Common placement state; the kind branches below may override Ends.
          placed.PlacedAt=now;placed.Health=(int)Number(ObjectMap(placed.Definition["zone"]),"health");placed.Position=actual;placed.ZoneId=++m.AbilityZoneId;placed.Ends=now+(long)(Number(ObjectMap(placed.Definition["zone"]),"duration")*1000);
          // A moving wall's duration and speed depend on the fast flag, and its rotation is
          // reduced to yaw only.
          if(placed.Kind=="movingwall"){placed.Fast=Equals(cmd.ContainsKey("fast")?cmd["fast"]:null,true);Dictionary<string,object> wz=ObjectMap(placed.Definition["zone"]);placed.Ends=now+(long)(Number(wz,placed.Fast?"fastDuration":"duration")*1000);placed.Rotation=new double[]{0,placed.Rotation[1],0};}
          // A passive clone lasts 61 s. An enhanced recon flash lasts 3.5 s with 0 health, so
          // DamageAbilityDevice never finds it.
          if(placed.Kind=="clone"&&placed.Passive)placed.Ends=now+61000;
          if(placed.Kind=="reconflash"&&placed.Enhanced){placed.Ends=now+3500;placed.Health=0;}
          if(placed.Kind=="seeker")placed.Stage="seeking";
          // A reflection stays at least until 1 s past its anchor window.
          if(placed.Kind=="reflection")placed.Ends=Math.Max(placed.Ends,placed.AnchorEnds+PutDownWeaponsMs);
        } else if(action=="launch"){
          long parent=Convert.ToInt64(cmd["cast"]);
          object hand=cmd.ContainsKey("underhand")?cmd["underhand"]:null;
          AbilityCast thrown=m.Abilities.Find(a=>a.Source==p.Id&&a.Item==item&&a.Id==parent&&a.Body==body&&ThrownKind(a.Kind)&&a.Position==null&&a.LaunchedAt==0&&now<a.Ends);
          if(thrown==null){Refuse(p,item,action,"no_throw_in_flight");continue;}
          if(!(hand is bool)||now-thrown.Started>2000){Refuse(p,item,action,"late_or_invalid_launch");continue;}
          double[] lp=Vector(cmd["position"],500000),lv=Vector(cmd["velocity"],5000);double gravity=Number(cmd,"gravity",double.NaN);
          if(Distance(lp,thrown.Origin)>400||Distance(lv,new double[3])>5000||!(gravity<=0&&gravity>=-5000)){Refuse(p,item,action,"launch_out_of_bounds");continue;}
          thrown.LaunchPosition=lp;thrown.LaunchVelocity=lv;thrown.LaunchGravity=gravity;thrown.Underhand=(bool)hand;
          thrown.LaunchedAt=now;thrown.FlightId=++m.AbilityZoneId;
        } else if(action=="reflect"){
          long parent=Convert.ToInt64(cmd["cast"]);
          AbilityCast reflection=m.Abilities.Find(a=>a.Source==p.Id&&a.Item==item&&a.Id==parent&&a.Kind=="reflection"&&a.Position!=null&&!a.MarkerUsed&&now<a.AnchorEnds);
          int destinationBody=Integer(cmd["targetBody"],0,1);
          if(reflection==null||destinationBody!=1-reflection.Body||p.Health[destinationBody]<=0||p.ActiveBody!=body||p.Health[body]<=0)continue;
          double[] reflected=Vector(cmd["position"],500000);if(Distance(reflected,reflection.Position)>225)continue;
          reflection.MarkerUsed=true;reflection.ReflectionDestination=reflected;reflection.TriggeredAt=now;reflection.AnchorEnds=now;
          reflection.BuffEnds[destinationBody]=now+8000;reflection.OtherGrace=now+5000;reflection.OtherBuffStarted=p.ActiveBody==destinationBody;
          reflection.Ends=Math.Max(reflection.Ends,now+(reflection.OtherBuffStarted?8000:13000));
        } else if(action=="wave"){
          long parent=Convert.ToInt64(cmd["cast"]);
          AbilityCast scan=m.Abilities.Find(a=>a.Source==p.Id&&a.Item==item&&a.Id==parent&&a.Body==body&&a.Kind=="sensor"&&now<a.Ends);
          if(scan==null||p.Health[body]<=0||now<scan.NextTick-100||scan.Pulses>=15)continue;
          double[] origin=Vector(cmd["position"],500000),dir=Vector(cmd["dir"],1);
          if(p.Position[body]==null||Distance(origin,p.Position[body])>225||Math.Abs(dir[2])>0.001||Math.Abs(Distance(dir,new double[3])-1)>0.02)continue;
          scan.NextTick=now+2000;
          if(scan.Waves==null)scan.Waves=new System.Collections.Generic.List<AbilityWave>();
          scan.Waves.Add(new AbilityWave{Id=++m.AbilityZoneId,At=now,Ends=now+PutDownWeaponsMs,Ordinal=++scan.Pulses,Origin=origin,Direction=dir,Speed=1800});
        } else if(action=="move"){
          long parent=Convert.ToInt64(cmd["cast"]);
          AbilityCast placed=m.Abilities.Find(a=>a.Source==p.Id&&a.Item==item&&a.Id==parent&&a.Body==body&&(a.Kind=="healbot"||a.Kind=="clone"||a.Kind=="movingwall"||a.Kind=="seeker")&&a.Position!=null&&(a.Kind=="movingwall"||a.Health>0)&&now<a.Ends);
          if(placed==null||placed.Passive||(placed.Kind=="seeker"&&placed.TriggeredAt>0))continue;
          double[] newPosition=Vector(cmd["position"],500000);Dictionary<string,object> mz=ObjectMap(placed.Definition["zone"]);
          double t=(now-Math.Max(placed.PlacedAt,placed.MovedAt))/1000.0,maxSpeed=placed.Kind=="movingwall"?Number(mz,placed.Fast?"fastSpeed":"speed"):Number(mz,"maxSpeed");
          if(t<0.1||Distance(newPosition,placed.Position)>maxSpeed*t+75||Distance(newPosition,placed.Origin)>maxSpeed*(now-placed.Started)/1000.0+225)continue;
          placed.Position=newPosition;placed.MovedAt=now;
        } else if(action=="stop"){
          long castId=Convert.ToInt64(cmd["cast"]);
          m.Abilities.RemoveAll(a=>a.Source==p.Id&&a.Item==item&&a.Id==castId&&a.Body==body);
          if(p.InvulnerableCast[body]==castId){p.Invulnerable[body]=0;p.InvulnerableCast[body]=0;}
        } else if(action!="start"||item==null||!SupportedAbilities.Contains(item)||!abilityCatalog.TryGetValue(item,out object definition)) {
          Refuse(p,item,action,"unknown_action_or_item");continue;
        } else {
          // Only the prep wall may start on the inactive body, and only in the live phase while
          // the other body is active and alive.
          bool activeRemote=item=="Equippable_Remnant_PrepWall"&&Equals(cmd.ContainsKey("remoteBody")?cmd["remoteBody"]:null,true)&&m.Phase==4&&p.ActiveBody==1-body&&p.Health[1-body]>0;
          Dictionary<string,object> def=ObjectMap(definition);
          if(Text(def,"sponsor")!=p.Sponsor||(m.Phase==3&&!Equals(def["allowBuyPhase"],true))||(p.ActiveBody!=body&&!activeRemote)||p.Health[body]<=0){Refuse(p,item,action,"sponsor_phase_or_body");continue;}
          bool passiveClone=item=="Equippable_AR_Clone"&&Equals(cmd.ContainsKey("passive")?cmd["passive"]:null,true);
          // A passive clone skips the cooldown and spends no charge, but it still needs a charge
          // in stock.
          int stock;if(!p.AbilityStock.TryGetValue(item,out stock)||stock<=0){Refuse(p,item,action,"no_charge");continue;}
          long nextReady;if(!passiveClone&&p.AbilityReady.TryGetValue(item,out nextReady)&&now<nextReady){Refuse(p,item,action,"cooldown");continue;}
          double[] castOrigin=Vector(cmd["origin"],500000),dir=Vector(cmd["dir"],1);
          if(p.Position[body]==null||Distance(castOrigin,p.Position[body])>225||Math.Abs(Distance(dir,new double[3])-1)>0.02){Refuse(p,item,action,"origin_or_direction");continue;}
          string kind=Text(def,"kind");string targetId=p.Id;
          Player target=p;Dictionary<string,object> zone=def;
          // A heal aimed at a teammate needs that player fresh and the cast ray to intersect their
          // active body. The definition then switches to its "selfHeal" or "targetHeal" sub-map,
          // which supplies duration and period.
          if(kind=="heal"){
            targetId=Text(cmd,"target");
            if(targetId==null||!m.Players.TryGetValue(targetId,out target)||target.Team!=p.Team)continue;
            if(target.Health[0]<=0&&target.Health[1]<=0)continue;
            if(targetId!=p.Id){
              if(target.Position[target.ActiveBody]==null||now-target.Seen>PutDownWeaponsMs)continue;
              double healDistance=Ray(castOrigin,dir,target.Position[target.ActiveBody],target.Crouched[target.ActiveBody],out bool healHead);
              if(double.IsInfinity(healDistance))continue;
            }
            zone=ObjectMap(def[targetId==p.Id?"selfHeal":"targetHeal"]);
          }
          if(kind!="heal"&&kind!="stim"&&kind!="forcefield"&&kind!="zone"&&kind!="flash"&&kind!="burst"&&kind!="trap"&&kind!="shield"&&kind!="mine"&&kind!="healbot"&&kind!="wall"&&kind!="dome"&&kind!="clone"&&kind!="sentry"&&kind!="movingwall"&&kind!="pulse"&&kind!="sensor"&&kind!="reflection"&&kind!="reveal"&&kind!="seeker"&&kind!="reconflash"&&kind!="siphon")continue;
          // Placeable kinds get 15 s to be placed or launched. Other kinds take their duration
          // from the definition. Anything outside 0 < duration ≤ 60 s or 0.05 ≤ period ≤ 10 s is
          // dropped silently.
          long durationMs=kind=="zone"||kind=="flash"||kind=="burst"||kind=="trap"||kind=="shield"||kind=="mine"||kind=="healbot"||kind=="wall"||kind=="dome"||kind=="clone"||kind=="sentry"||kind=="movingwall"||kind=="pulse"||kind=="reveal"||kind=="seeker"||kind=="reconflash"||kind=="siphon"?15000:(long)Math.Round(Number(zone,"duration")*1000);
          double period=Number(zone,"period",0.1);
          if(durationMs<=0||durationMs>60000||period<0.05||period>10)continue;
          double[] cloneOrigin=null;int copyBody=body;
          // A passive clone copies the other, living body from a spot within 150 units of that
          // body's current position, or of the origin recorded when it jumped within the last
          // FlightMs.
          if(passiveClone){
            copyBody=Integer(cmd["copyBody"],0,1);cloneOrigin=Vector(cmd["cloneOrigin"],500000);
            if(copyBody!=1-body||p.Health[copyBody]<=0)continue;
            bool current=p.Position[copyBody]!=null&&Distance(cloneOrigin,p.Position[copyBody])<=150;
            bool held=p.CloneOrigins[copyBody]!=null&&now-p.CloneMovedAt[copyBody]<=FlightMs&&Distance(cloneOrigin,p.CloneOrigins[copyBody])<=150;
            if(!current&&!held)continue;
          }
          AbilityCast beacon=null;
          // An enhanced reveal or recon flash needs a ping id. That ping must be live, owned by a
          // teammate and within 50000 units of the cast origin.
          if((kind=="reveal"||kind=="reconflash")&&Equals(cmd.ContainsKey("enhanced")?cmd["enhanced"]:null,true)&&Number(cmd,"ping")<=0)continue;
          if((kind=="reveal"||kind=="reconflash")&&Number(cmd,"ping")>0){
            long ping=Convert.ToInt64(cmd["ping"]);
            beacon=m.Abilities.Find(a=>a.Kind=="ping"&&a.ZoneId==ping&&now<a.Ends&&m.Players[a.Source].Team==p.Team);
            if(beacon==null||Distance(castOrigin,beacon.Position)>50000)continue;
          }
          // Cooldown and recharge are at least 0.1 s. Charges spent during the buy phase count
          // against the per-round limit used by the inventory step.
          long cooldown=(long)(Math.Max(0.1,Number(def,"cooldownSeconds"))*1000);long recharge=(long)(Math.Max(0.1,Number(def,"rechargeSeconds"))*1000);
          if(!passiveClone){p.AbilityStock[item]=stock-1;p.AbilityReady[item]=now+cooldown;if(m.Phase==3){int used;p.AbilityBuyPhaseUses.TryGetValue(item,out used);p.AbilityBuyPhaseUses[item]=used+1;}}
          // A recharge stream starts only if none is already running for the item, so repeated
          // casts never restart its timer.
          if(Equals(def.ContainsKey("recharge")?def["recharge"]:null,true)&&!p.AbilityRecharge.ContainsKey(item))p.AbilityRecharge[item]=new AbilityRecharge{Next=now+recharge,Period=recharge,Maximum=AbilityLimit(def)};
          // The cast's Id is the command id, which later place, launch, move and stop commands
          // refer to.
          AbilityCast c=new AbilityCast{Source=p.Id,Target=targetId,Item=item,Kind=kind,Body=body,Id=id,Started=now,Ends=now+durationMs,Definition=zone,Period=period,Origin=castOrigin,Passive=passiveClone,CopyBody=copyBody,CloneOrigin=cloneOrigin};c.NextTick=now+(long)Math.Round(c.Period*1000);
          if((kind=="reveal"||kind=="reconflash")&&beacon!=null){
            c.Enhanced=true;c.ReflectionDestination=(double[])beacon.Position.Clone();
          }
          if(kind=="reflection"){
            c.BuffEnds=new long[2];c.BuffEnds[body]=now+8000;c.AnchorEnds=now+8000;
          }
          // A sensor is placed at once, and its first wave is accepted 300 ms later (NextTick -
          // 100).
          if(kind=="sensor"){c.NextTick=now+400;c.Position=castOrigin;c.PlacedAt=now;c.ZoneId=++m.AbilityZoneId;}
          // Kinds that are not placed (heal, stim, forcefield, sensor, reflection) replace an
          // earlier cast of the same item on the same target: the same body, or either body for a
          // heal.
          if(kind!="zone"&&kind!="flash"&&kind!="burst"&&kind!="trap"&&kind!="shield"&&kind!="mine"&&kind!="healbot"&&kind!="wall"&&kind!="dome"&&kind!="clone"&&kind!="sentry"&&kind!="movingwall"&&kind!="pulse"&&kind!="reveal"&&kind!="seeker"&&kind!="reconflash"&&kind!="siphon")m.Abilities.RemoveAll(a=>a.Item==item&&a.Target==targetId&&(kind=="heal"||a.Body==body));
          m.Abilities.Add(c);
          // A forcefield grants invulnerability on the casting body until the cast ends, and saves
          // the body's position as the shell centre shown to clients.
          if(kind=="forcefield"){p.Invulnerable[body]=c.Ends;p.InvulnerableCast[body]=id;c.ZoneId=++m.AbilityZoneId;c.ShellAt=p.Position[body]!=null?(double[])p.Position[body].Clone():new double[3];}
        }
      }
    }
    /// <summary>
    /// Tests whether a living body overlaps a placed zone. Each radius is padded by 32, and the
    /// body's vertical half-size is 76, or 48 when crouched. A reveal is a sphere that grows by
    /// scanCurve during its 1 s window starting 1.2 s after placement. A sentry is a cylinder
    /// centred 100 units up. "floor" measures from the feet (z - 84), "capsule" is a vertical
    /// cylinder, and the default is a sphere shifted offsetZ along the device's up axis.
    /// </summary>
    private static bool InsideAbilityZone(AbilityCast cast,Player p,int body,long now){
      if(cast.Position==null||p.Position[body]==null||p.Health[body]<=0)return false;
      Dictionary<string,object> zone=ObjectMap(cast.Definition["zone"]);
      double[] c=cast.Position,q=p.Position[body];
      double dx=q[0]-c[0],dy=q[1]-c[1],dz=q[2]-c[2];
      if(cast.Kind=="reveal"){
        double timeOffset=(now-cast.PlacedAt)/1000.0-1.2;
        if(timeOffset<0||timeOffset>=1||cast.Health<=0)return false;
        double radius=850*ReconScanScale(zone,timeOffset);
        dz=Math.Max(0,Math.Abs(dz)-(p.Crouched[body]?48:76));
        return dx*dx+dy*dy+dz*dz<=Math.Pow(radius+32,2);
      }
      if(cast.Kind=="sentry"){
        return dx*dx+dy*dy<=Math.Pow(Number(zone,"radius")+32,2)&&Math.Abs(dz-100)<=Number(zone,"halfHeight")+(p.Crouched[body]?48:76);
      }
      string shape=Text(zone,"shape");
      if(shape=="floor")return dx*dx+dy*dy<=Math.Pow(Number(zone,"radius")+32,2)&&dz-84<=Number(zone,"top")&&dz-84>=-Number(zone,"bottom");
      if(shape=="capsule")return dx*dx+dy*dy<=Math.Pow(Number(zone,"radius")+32,2)&&Math.Abs(dz)<=Number(zone,"halfHeight")+(p.Crouched[body]?48:76);
      double[] up=cast.Kind=="mine"?AbilityUp(cast):new double[]{0,0,1};
      double offset=Number(zone,"offsetZ");
      dx-=up[0]*offset;dy-=up[1]*offset;
      double clearance=p.Crouched[body]?48:76;
      dz=Math.Max(0,Math.Abs(dz-up[2]*offset)-clearance);
      return dx*dx+dy*dy+dz*dz<=Math.Pow(Number(zone,"radius")+32,2);
    }

    private static string ContactKey(long zone,int body){return zone+":"+body;}
    /// <summary>
    /// Rebuilds the player's contacts from scratch on each report. It works only in the live phase,
    /// with at most 64 entries, each stamped no more than 100 ms ahead or 500 ms behind. A wave id
    /// is handled by ApplyPulseContact; other ids are checked against the zone shape and routed by
    /// kind. A contact kept for ticking lasts 350 ms.
    /// </summary>
    private static void UpdateZoneContacts(Match m,Player p,Dictionary<string,object> report,long now){
      System.Collections.IList list=report.ContainsKey("contacts")?report["contacts"] as System.Collections.IList:null;
      p.ZoneContacts.Clear();
      if(m.Phase!=4||p.Phase!=4||p.Round!=m.Round||list==null||list.Count>64)return;
      foreach(object value in list){
        Dictionary<string,object> c=ObjectMap(value);if(c==null)continue;
        long id=Convert.ToInt64(c["zone"]);int body=Integer(c["body"],0,1);
        long detected=(long)Number(c,"at",now);if(detected>now+100||now-detected>500)continue;detected=Math.Min(detected,now);
        if(ApplyPulseContact(m,p,body,id,now,detected))continue;
        AbilityCast cast=m.Abilities.Find(a=>a.ZoneId==id&&a.Position!=null&&(a.Kind=="zone"||a.Kind=="flash"||a.Kind=="burst"||a.Kind=="trap"||a.Kind=="mine"||a.Kind=="healbot"||a.Kind=="wall"||a.Kind=="dome"||a.Kind=="clone"||a.Kind=="sentry"||a.Kind=="reveal"||a.Kind=="seeker")&&now<a.Ends);
        if(cast==null||!InsideAbilityZone(cast,p,body,now)||((cast.Kind=="trap"||cast.Kind=="mine"||cast.Kind=="healbot"||cast.Kind=="sentry")&&cast.Health<=0))continue;
        if(cast.Kind=="seeker")AttachSeeker(m,cast,p,body,now);
        else if(cast.Kind=="reveal")ApplyReconReveal(m,cast,p,body,now);
        else if(cast.Kind=="healbot"){if(m.Players[cast.Source].Team==p.Team)p.ZoneContacts[ContactKey(id,body)]=now+350;}
        else if(cast.Kind=="mine"){TryTriggerMine(m,cast,p,body,now);p.ZoneContacts[ContactKey(id,body)]=now+350;}
        else if(cast.Kind=="sentry")ApplySentryContact(m,cast,p,body,now,detected);
        else if(cast.Kind=="trap")ApplyTrapContact(m,cast,p,body,now);
        else if(cast.Kind=="flash")ApplyFlashContact(m,cast,p,body,c,now);
        else{
          // Damaging zones ignore allies. A burst hits each body once per cast, while other zones
          // only record contact for AdvanceAbilityZone.
          if(m.Players[cast.Source].Team==p.Team)continue;
          if(cast.Kind=="burst"){if(cast.Affected.Add(p.Id+":"+body)&&p.Invulnerable[body]<=now)ApplyAbilityDamage(m,cast,p,body,now);}
          else p.ZoneContacts[ContactKey(id,body)]=now+350;
        }
      }
      // Drops tick timers whose item no longer has a live contact, so the next time that body
      // enters the zone it takes damage at once.
      foreach(string key in new System.Collections.Generic.List<string>(p.ZoneTicks.Keys)){
        bool live=false;
        foreach(AbilityCast cast in m.Abilities)for(int b=0;b<2;b++)if(key==cast.Item+":"+b&&(cast.Kind=="zone"||cast.Kind=="healbot")&&p.ZoneContacts.ContainsKey(ContactKey(cast.ZoneId,b)))live=true;
        if(!live)p.ZoneTicks.Remove(key);
      }
    }
    private static string AbilityStage(AbilityCast cast){
      if(cast.Kind=="trap"||cast.Kind=="shield"||cast.Kind=="mine"||cast.Kind=="healbot"||cast.Kind=="dome"||cast.Kind=="clone"||cast.Kind=="sentry"){
        if(cast.Health<=0)return "destroyed";
        if(cast.Kind=="healbot"||cast.Kind=="dome"||cast.Kind=="clone")return cast.Stage??"windingUp";
        if(cast.Kind=="pulse")return cast.Stage??"deployed";
        if(cast.Kind=="sentry")return cast.Stage??"arming";
        if(cast.Kind=="mine")return cast.Pulses>=3?"shutdown":(cast.TriggeredAt>0?"detonating":(cast.Armed?"armed":"arming"));
      }
      return cast.TriggeredAt>0?"triggered":"armed";
    }
    /// <summary>
    /// Rotates the unit vector (0,0,1) by pitch, yaw and roll given in degrees; zero or missing
    /// rotation returns (0,0,1).
    /// </summary>
    private static double[] AbilityUp(AbilityCast cast){
      double[] rotation=cast.Rotation??new double[3];
      double pitch=rotation[0]*Math.PI/180,yaw=rotation[1]*Math.PI/180,roll=rotation[2]*Math.PI/180;
      return new double[]{-Math.Cos(yaw)*Math.Sin(pitch)*Math.Cos(roll)-Math.Sin(yaw)*Math.Sin(roll),
        -Math.Sin(yaw)*Math.Sin(pitch)*Math.Cos(roll)+Math.Cos(yaw)*Math.Sin(roll),Math.Cos(pitch)*Math.Cos(roll)};
    }
    /// <summary>
    /// Triggers only once. The first detonation comes detonationDelay later, and Ends covers every
    /// detonation plus windDown. Example: delay 0.5, count 3 and windDown 1 give Ends = now + 2500.
    /// </summary>
    private static void TriggerMine(AbilityCast cast,long now){
      if(cast.TriggeredAt>0)return;
      Dictionary<string,object> zone=ObjectMap(cast.Definition["zone"]);
      cast.TriggeredAt=now;cast.NextTick=now+(long)(Number(zone,"detonationDelay")*1000);
      cast.Ends=now+(long)((Number(zone,"detonationDelay")*Number(zone,"detonationCount")+Number(zone,"windDown"))*1000);
    }
    /// <summary>
    /// After arming, an enemy triggers the mine by entering a cylinder centred 130 units back along
    /// the up axis and 150 units higher than the device.
    /// </summary>
    private static void TryTriggerMine(Match m,AbilityCast cast,Player p,int body,long now){
      Dictionary<string,object> zone=ObjectMap(cast.Definition["zone"]);
      if(cast.TriggeredAt>0||m.Players[cast.Source].Team==p.Team||now<cast.PlacedAt+(long)(Number(zone,"arming")*1000))return;
      double[] pos=p.Position[body],up=AbilityUp(cast);
      double dx=pos[0]-cast.Position[0]+130*up[0],dy=pos[1]-cast.Position[1]+130*up[1],dz=pos[2]-cast.Position[2]+130*up[2]-150;
      if(dx*dx+dy*dy<=Math.Pow(Number(zone,"triggerRadius")+32,2)&&Math.Abs(dz)<=Number(zone,"triggerHalfHeight")+(p.Crouched[body]?48:76))TriggerMine(cast,now);
    }
    /// <summary>
    /// Each due detonation, up to detonationCount, damages enemy bodies with a live contact inside
    /// the zone that are not invulnerable and were seen within 1 s.
    /// </summary>
    private static void AdvanceMine(Match m,AbilityCast cast,long now){
      Dictionary<string,object> zone=ObjectMap(cast.Definition["zone"]);
      cast.Armed=now>=cast.PlacedAt+(long)(Number(zone,"arming")*1000);
      if(cast.Health<=0||cast.TriggeredAt==0)return;
      while(cast.Pulses<(int)Number(zone,"detonationCount")&&now>=cast.NextTick&&m.Phase==4){
        cast.Pulses++;cast.NextTick+=(long)(Number(zone,"detonationDelay")*1000);
        foreach(Player p in m.Players.Values) for(int b=0;b<2;b++){
          long contact;
          if(p.Team==m.Players[cast.Source].Team||p.Invulnerable[b]>now||now-p.Seen>PutDownWeaponsMs||!p.ZoneContacts.TryGetValue(ContactKey(cast.ZoneId,b),out contact)||contact<now||!InsideAbilityZone(cast,p,b,now))continue;
          ApplyAbilityDamage(m,cast,p,b,now);
        }
      }
    }
    /// <summary>
    /// After arming, an enemy inside the trigger cylinder starts the trap, and Ends becomes
    /// activeDuration from then. From that point each contacting body gets a status that is
    /// refreshed on every report and lasts at most 350 ms.
    /// </summary>
    private static void ApplyTrapContact(Match m,AbilityCast cast,Player p,int body,long now){
      Dictionary<string,object> zone=ObjectMap(cast.Definition["zone"]);
      if(now<cast.PlacedAt+(long)(Number(zone,"arming")*1000))return;
      if(cast.TriggeredAt==0){
        double[] pos=p.Position[body];double dx=pos[0]-cast.Position[0],dy=pos[1]-cast.Position[1],dz=pos[2]-cast.Position[2];
        if(m.Players[cast.Source].Team==p.Team||dx*dx+dy*dy>Math.Pow(Number(zone,"triggerRadius")+32,2)||Math.Abs(dz)>Number(zone,"triggerHalfHeight")+(p.Crouched[body]?48:76))return;
        cast.TriggeredAt=now;cast.Ends=now+(long)(Number(zone,"activeDuration")*1000);
      }
      AbilityStatus status=p.Statuses.Find(s=>s.Zone==cast.ZoneId&&s.Body==body);
      if(status==null){status=new AbilityStatus{Id=++m.AbilityStatusId,Body=body,Item=cast.Item,Zone=cast.ZoneId};p.Statuses.Add(status);}
      status.Ends=Math.Min(cast.Ends,now+350);status.Duration=(status.Ends-now)/1000.0;
    }
    /// <summary>
    /// A flash affects each body once per cast and only the active one. Allies are affected only
    /// when the zone sets "affectsAllies". Duration = angleCurve(angle between look and device) ×
    /// distanceCurve(distance), never below minDuration. A new flash replaces an older flash status
    /// of the same item.
    /// </summary>
    private static void ApplyFlashContact(Match m,AbilityCast cast,Player p,int body,Dictionary<string,object> contact,long now){
      Dictionary<string,object> zone=ObjectMap(cast.Definition["zone"]);
      if(m.Players[cast.Source].Team==p.Team&&!Equals(zone.ContainsKey("affectsAllies")?zone["affectsAllies"]:null,true))return;
      string key=p.Id+":"+body;
      if(cast.Affected.Contains(key)||body!=p.ActiveBody)return;
      double[] eyes=Vector(contact["eyes"],500000),look=Vector(contact["look"],1);
      if(Distance(eyes,p.Position[body])>150||Math.Abs(Distance(look,new double[3])-1)>0.02)return;
      double dx=cast.Position[0]-eyes[0],dy=cast.Position[1]-eyes[1],dz=cast.Position[2]-eyes[2];
      double length=Math.Sqrt(dx*dx+dy*dy+dz*dz);
      double dot=(dx*look[0]+dy*look[1]+dz*look[2])/Math.Max(0.001,length);
      Dictionary<string,object> status=ObjectMap(cast.Definition["status"]);
      double angle=Math.Acos(Math.Max(-1.0,Math.Min(1.0,dot)))*180/Math.PI;
      double duration=Math.Max(Number(status,"minDuration"),Curve((System.Collections.IList)status["angleCurve"],angle)*Curve((System.Collections.IList)status["distanceCurve"],length));
      cast.Affected.Add(key);p.Statuses.RemoveAll(s=>s.Body==body&&s.Item==cast.Item);
      p.Statuses.Add(new AbilityStatus{Id=++m.AbilityStatusId,Ends=now+(long)(duration*1000),Body=body,Item=cast.Item,Duration=duration});
    }

    private static object AbilityStatuses(Player p){
      System.Collections.Generic.List<object> statuses=new System.Collections.Generic.List<object>();
      foreach(AbilityStatus s in p.Statuses) statuses.Add(new{id=s.Id,body=s.Body,item=s.Item,variant=s.Variant,cast=s.Cast,endsAtMs=s.Ends,duration=s.Duration});
      return statuses;
    }
    /// <summary>
    /// Damages enemy bodies with a live contact once per period. Where zones of the same item
    /// overlap, only the oldest (lowest ZoneId) ticks, so overlapping casts never stack. A body
    /// with no timer is hit on its first tick.
    /// </summary>
    private static void AdvanceAbilityZone(Match m,AbilityCast cast,long now){
      Player source;if(!m.Players.TryGetValue(cast.Source,out source))return;
      Dictionary<string,object> zone=ObjectMap(cast.Definition["zone"]);
      long period=(long)Math.Round(Number(zone,"period")*1000);if(Number(zone,"damage")<=0)return;
      foreach(Player p in m.Players.Values)for(int b=0;b<2;b++){
        if(m.Phase!=4)return;
        string contactKey=ContactKey(cast.ZoneId,b),tickKey=cast.Item+":"+b;long contact;
        if(p.Team==source.Team||!p.ZoneContacts.TryGetValue(contactKey,out contact)||contact<now||now-p.Seen>PutDownWeaponsMs||!InsideAbilityZone(cast,p,b,now))continue;
        bool higherPriority=false;
        foreach(AbilityCast other in m.Abilities)if(other.Kind=="zone"&&other.Item==cast.Item&&other.ZoneId>0&&other.ZoneId<cast.ZoneId&&now<other.Ends&&p.ZoneContacts.TryGetValue(ContactKey(other.ZoneId,b),out contact)&&contact>=now&&InsideAbilityZone(other,p,b,now)){higherPriority=true;break;}
        if(higherPriority)continue;
        long nextTick;if(!p.ZoneTicks.TryGetValue(tickKey,out nextTick))nextTick=now;
        if(now>=nextTick && nextTick<cast.Ends && p.Invulnerable[b]<=now){
          ApplyAbilityDamage(m,cast,p,b,now);
        }
        p.ZoneTicks[tickKey]=now>=nextTick?now+period:nextTick;
      }
    }
    /// <summary>
    /// Stage by elapsed seconds: windUp, then activeDuration, then windDown, then "shutdown".
    /// </summary>
    private static string HealingRobotStage(AbilityCast cast,long now){
      Dictionary<string,object> zone=ObjectMap(cast.Definition["zone"]);
      double t=(now-cast.PlacedAt)/1000.0;
      if(t<Number(zone,"windUp"))return "windingUp";if(t<Number(zone,"windUp")+Number(zone,"activeDuration"))return "active";
      if(t<Number(zone,"windUp")+Number(zone,"activeDuration")+Number(zone,"windDown"))return "windingDown";return "shutdown";
    }
    /// <summary>
    /// Heals teammates with a live contact by "heal" every period during every stage except
    /// shutdown, capped at 100 minus drain.
    /// </summary>
    private static void AdvanceHealingRobot(Match m,AbilityCast cast,long now){
      string stage=HealingRobotStage(cast,now);
      if(cast.Health<=0||(stage!="windingUp"&&stage!="active"&&stage!="windingDown"))return;
      Dictionary<string,object> zone=ObjectMap(cast.Definition["zone"]);long period=(long)Math.Round(Number(zone,"period")*1000);
      foreach(Player p in m.Players.Values)for(int b=0;b<2;b++){
        string tickKey=cast.Item+":"+b;long contact;
        if(p.Team!=m.Players[cast.Source].Team||now-p.Seen>PutDownWeaponsMs||!InsideAbilityZone(cast,p,b,now)||!p.ZoneContacts.TryGetValue(ContactKey(cast.ZoneId,b),out contact)||contact<now)continue;
        long nextTick;if(!p.ZoneTicks.TryGetValue(tickKey,out nextTick))nextTick=now;
        if(now>=nextTick){p.Health[b]=Math.Min(100-p.DrainCount[b],p.Health[b]+(int)Number(zone,"heal"));p.ZoneTicks[tickKey]=now+period;}
      }
    }
    /// <summary>
    /// Uses the same overheal, armor and health order as bullet hits. It credits the cast's owner,
    /// records an ability event pointing from the device to the body, and applies the same
    /// elimination rule.
    /// </summary>
    private static void ApplyAbilityDamage(Match m,AbilityCast cast,Player p,int body,long now){
      Player source;
      if(m.Phase!=4||p.Health[body]<=0||!m.Players.TryGetValue(cast.Source,out source))return;
      Dictionary<string,object> zone=ObjectMap(cast.Definition["zone"]);
      int damage=(int)Number(zone,"damage");int overheal=SpendOverheal(p,body,damage);damage-=overheal;
      int quota=Math.Min(p.Armor[body],(int)Math.Floor(damage*0.6666667));p.Armor[body]-=quota;damage-=quota;
      int dealt=Math.Min(p.Health[body],damage);p.Health[body]-=dealt;source.Damage+=dealt+overheal;
      bool kill=p.Health[body]==0;if(kill){source.Kills++;p.Deaths++;ReflectionKill(m,source,now);}
      double[] dir=new double[3];double range=Distance(cast.Position,p.Position[body]);
      for(int i=0;i<3;i++)dir[i]=range>0?(p.Position[body][i]-cast.Position[i])/range:(i==2?1:0);
      m.Events.Add(new Dictionary<string,object>{
        {"id",++m.EventId},{"round",m.Round},{"at",now},{"source",source.Id},{"target",p.Id},{"body",body},{"sourceBody",cast.Body},
        {"weapon",cast.Item},{"damage",dealt+overheal},{"armor",quota},{"head",false},{"kill",kill},
        {"origin",cast.Position},{"dir",dir},{"point",p.Position[body]},{"ability",true}
      });if(m.Events.Count>32)m.Events.RemoveAt(0);
      bool won=true;foreach(Player q in m.Players.Values)if(q.Team==p.Team&&(q.Health[0]>0||q.Health[1]>0))won=false;
      if(won&&(p.Team!=Offense(m)||(m.Bomb.Stage!="planted"&&m.Bomb.Stage!="defusing")))End(m,source.Team,now,2);
    }
    private static bool ThrownKind(string kind){return kind=="zone"||kind=="flash"||kind=="burst"||kind=="trap"||kind=="sentry"||kind=="pulse";}
    /// <summary>
    /// Lists what clients draw: forcefield shells, throws still in flight (for up to 6 s or until a
    /// cast with the same identity is placed) and placed devices with their kind fields. Pings go
    /// only to the owner's team, and a reflection is listed until 1 s after its anchor window.
    /// </summary>
    private static System.Collections.Generic.List<object> AbilityZones(Match m,Player viewer=null){
      System.Collections.Generic.List<object> zones=new System.Collections.Generic.List<object>();
      foreach(AbilityCast c in m.Abilities){
        if(c.Kind=="forcefield"&&c.ZoneId>0&&m.Now<c.Ends&&m.Players.ContainsKey(c.Source)&&m.Players[c.Source].InvulnerableCast[c.Body]==c.Id&&m.Players[c.Source].Health[c.Body]>0)
          zones.Add(new Dictionary<string,object>{{"id",c.ZoneId},{"source",c.Source},{"item",c.Item},{"body",c.Body},{"cast",c.Id},{"attached",true},{"position",c.ShellAt},{"placedAtMs",c.Started},{"endsAtMs",c.Ends}});
      }
      foreach(AbilityCast c in m.Abilities){if(c.Position==null&&c.LaunchedAt>0&&m.Now<c.LaunchedAt+FlightMs&&!m.Abilities.Exists(a=>a.Source==c.Source&&a.Id==c.Id&&a.Item==c.Item&&a.Position!=null))zones.Add(new Dictionary<string,object>{{"id",c.FlightId},{"source",c.Source},{"item",c.Item},{"body",c.Body},{"cast",c.Id},{"flight",true},{"position",c.LaunchPosition},{"velocity",c.LaunchVelocity},{"gravity",c.LaunchGravity},{"underhand",c.Underhand},{"placedAtMs",c.LaunchedAt},{"endsAtMs",c.LaunchedAt+FlightMs}});}
      foreach(AbilityCast c in m.Abilities) if((c.Kind=="zone"||c.Kind=="flash"||c.Kind=="burst"||c.Kind=="trap"||c.Kind=="shield"||c.Kind=="mine"||c.Kind=="healbot"||c.Kind=="wall"||c.Kind=="dome"||c.Kind=="clone"||c.Kind=="sentry"||c.Kind=="movingwall"||c.Kind=="pulse"||c.Kind=="sensor"||c.Kind=="ping"||c.Kind=="reflection"||c.Kind=="reveal"||c.Kind=="seeker"||c.Kind=="reconflash"||c.Kind=="siphon")&&c.Position!=null){
        if(c.Kind=="ping"&&(viewer==null||viewer.Team!=m.Players[c.Source].Team))continue;
        Dictionary<string,object> zone=new Dictionary<string,object>{
          {"id",c.ZoneId},{"source",c.Source},{"item",c.Item},{"body",c.Body},{"cast",c.Id},
          {"position",c.Position},{"endsAtMs",c.Ends}
        };if(c.Rotation!=null)zone["rotation"]=c.Rotation;
        if(c.Points!=null)zone["points"]=c.Points;
        if(c.Kind=="dome"||c.Kind=="sentry"||c.Kind=="movingwall"||c.Kind=="pulse")zone["placedAtMs"]=c.PlacedAt;
        if(c.Kind=="clone"){zone["copyBody"]=c.CopyBody;zone["passive"]=c.Passive;zone["weapon"]=c.Weapon;zone["yaw"]=c.Yaw;zone["crouched"]=c.Crouched;zone["walking"]=c.Walking;zone["ads"]=c.ADS;}
        if(c.Kind=="trap"||c.Kind=="shield"||c.Kind=="mine"||c.Kind=="healbot"||c.Kind=="dome"||c.Kind=="clone"||c.Kind=="sentry"||c.Kind=="pulse"){zone["stage"]=AbilityStage(c);zone["health"]=c.Health;}
        if(c.Kind=="shield"){zone["yaw"]=c.Yaw;zone["sections"]=c.Sections;}
        if(c.Kind=="movingwall")zone["fast"]=c.Fast;
        if(c.Kind=="mine"||c.Kind=="sentry")zone["pulses"]=c.Pulses;
        if(c.Kind=="seeker"){
          zone["placedAtMs"]=c.PlacedAt;
          zone["stage"]=c.Stage??"seeking";
          zone["health"]=c.Health;
          if(c.TriggeredAt>0){
            zone["target"]=c.Target;
            zone["targetBody"]=c.TargetBody;
            zone["drainEndsAtMs"]=c.DrainEnds;
          }
        }
        if(c.Kind=="siphon"){zone["placedAtMs"]=c.PlacedAt;zone["hits"]=c.Affected.Count;zone["stage"]=m.Now<c.PlacedAt+1600?"active":"windingDown";}
        if(c.Kind=="reveal")zone["detected"]=c.Affected.Count;
        if(c.Kind=="reveal"||c.Kind=="reconflash"){zone["enhanced"]=c.Enhanced;zone["placedAtMs"]=c.PlacedAt;zone["health"]=c.Health;zone["stage"]=c.Stage;}
        if(c.Kind=="reflection"){
          if(c.MarkerUsed){zone["teleportBody"]=1-c.Body;zone["teleportAtMs"]=c.TriggeredAt;zone["teleportPosition"]=c.ReflectionDestination;}
          zone["endsAtMs"]=c.AnchorEnds+PutDownWeaponsMs;zone["stage"]=(c.MarkerUsed||m.Now>=c.AnchorEnds)?"windingDown":"active";
          if(m.Now<c.AnchorEnds+PutDownWeaponsMs)zones.Add(zone);
        } else if(c.Kind=="ping"){zone["ping"]=true;zones.Add(zone);}
        else if(c.Kind=="sensor"){
          zone["sensor"]=true;zone["placedAtMs"]=c.PlacedAt;zones.Add(zone);
          if(c.Waves!=null)foreach(AbilityWave wave in c.Waves)if(m.Now<wave.Ends)zones.Add(new Dictionary<string,object>{{"id",wave.Id},{"source",c.Source},{"item",c.Item},{"body",c.Body},{"cast",c.Id},{"wave",wave.Ordinal},{"position",wave.Origin},{"origin",wave.Origin},{"direction",wave.Direction},{"placedAtMs",wave.At},{"endsAtMs",wave.Ends}});
        } else if(c.Kind=="pulse"){
          // A pulse is listed until DeviceEnds, or until placement + 11350 capped by Ends, and its
          // waves are listed separately while they last.
          zone["pulses"]=c.Pulses;zone["endsAtMs"]=c.DeviceEnds>0?c.DeviceEnds:Math.Min(c.Ends,c.PlacedAt+9350+2000);
          zone["stage"]=c.Health<=0?"destroyed":(c.DeviceEnds<=0&&m.Now<c.PlacedAt+8350?"deployed":"shutdown");
          if(m.Now<System.Convert.ToInt64(zone["endsAtMs"]))zones.Add(zone);
          if(c.Waves!=null)foreach(AbilityWave wave in c.Waves)if(m.Now<wave.Ends)zones.Add(new Dictionary<string,object>{{"id",wave.Id},{"source",c.Source},{"item",c.Item},{"body",c.Body},{"cast",c.Id},{"wave",wave.Ordinal},{"position",wave.Origin},{"origin",wave.Origin},{"direction",wave.Direction},{"placedAtMs",wave.At},{"endsAtMs",wave.Ends}});
        } else zones.Add(zone);
      }
      return zones;
    }
    private static bool DomeBlocks(Match m,Player shooter,double[] origin,double[] dir,double hit,long now){
      return DomeEntry(m,shooter,origin,dir,now)<hit;
    }
    /// <summary>
    /// Nearest entry into any living section of any shield, whatever its team.
    /// </summary>
    private static double ShieldEntry(Match m,double[] origin,double[] dir,long now){
      double best=double.PositiveInfinity;
      foreach(AbilityCast cast in m.Abilities)if(cast.Kind=="shield"&&cast.Position!=null&&cast.Sections!=null&&now<cast.Ends)for(int part=0;part<4;part++)if(cast.Sections[part]>0)best=Math.Min(best,ShieldRay(cast,part,origin,dir));
      return best;
    }
    /// <summary>
    /// Only enemy domes block, and only during windUp plus activeDuration. The radius grows
    /// linearly from 0 over windUp, so radius 35 with windUp 1 s is 17.5 at 0.5 s. A shooter inside
    /// the sphere is not blocked. The result is the standard ray-sphere entry distance.
    /// </summary>
    private static double DomeEntry(Match m,Player shooter,double[] origin,double[] dir,long now){
      double best=double.PositiveInfinity;
      foreach(AbilityCast cast in m.Abilities){
        Player source;if(cast.Kind!="dome"||cast.Position==null||cast.Health<=0||!m.Players.TryGetValue(cast.Source,out source)||source.Team==shooter.Team)continue;
        Dictionary<string,object> zone=ObjectMap(cast.Definition["zone"]);double grow=Number(zone,"windUp");
        if(now>=cast.PlacedAt+(long)((grow+Number(zone,"activeDuration"))*1000))continue;
        double radius=Number(zone,"deviceRadius",35)*(grow>0?Math.Max(0,Math.Min(1,(now-cast.PlacedAt)/(grow*1000.0))):1);
        double[] center=new double[]{cast.Position[0],cast.Position[1],cast.Position[2]+Number(zone,"deviceOffsetZ",20)};
        if(radius<=0||Distance(origin,center)<radius)continue;
        double along=0,lateral=0;for(int i=0;i<3;i++){double d=center[i]-origin[i];along+=d*dir[i];lateral+=d*d;}
        lateral-=along*along;if(along<0||lateral>radius*radius)continue;
        best=Math.Min(best,along-Math.Sqrt(radius*radius-lateral));
      }
      return best;
    }
    /// <summary>
    /// Sends device changes reliably. Each zone's JSON is compared with the last confirmed copy,
    /// and new or changed zones are queued with a rising sequence, while confirmed ids no longer
    /// present are queued as deletions (null Value). At most 32 updates are pending. Each call
    /// returns up to two of the oldest, keeping to about 2200 bytes after the first, and resends
    /// them until UpdateAbilities sees the ack.
    /// </summary>
    private static object AbilityEntityBatch(Match m,Player viewer){
      Dictionary<long,Dictionary<string,object>> desired=new Dictionary<long,Dictionary<string,object>>();
      foreach(Dictionary<string,object> zone in AbilityZones(m,viewer))desired[System.Convert.ToInt64(zone["id"])]=zone;
      System.Collections.Generic.HashSet<long> queued=new System.Collections.Generic.HashSet<long>();
      foreach(AbilityEntityUpdate update in viewer.AbilityEntityPending)queued.Add(update.Id);
      foreach(KeyValuePair<long,Dictionary<string,object>> entry in desired){
        if(viewer.AbilityEntityPending.Count>=32)break;if(queued.Contains(entry.Key))continue;
        string json=Transport.Json(entry.Value);string confirmed;
        if(viewer.AbilityEntityConfirmed.TryGetValue(entry.Key,out confirmed)&&confirmed==json)continue;
        viewer.AbilityEntityPending.Add(new AbilityEntityUpdate{Sequence=++viewer.AbilityEntitySequence,Id=entry.Key,Json=json,Value=Transport.Parse(json)});
        queued.Add(entry.Key);
      }
      foreach(KeyValuePair<long,string> entry in viewer.AbilityEntityConfirmed){
        if(viewer.AbilityEntityPending.Count>=32)break;
        if(desired.ContainsKey(entry.Key)||queued.Contains(entry.Key))continue;
        viewer.AbilityEntityPending.Add(new AbilityEntityUpdate{Sequence=++viewer.AbilityEntitySequence,Id=entry.Key});
      }
      System.Collections.Generic.List<object> batch=new System.Collections.Generic.List<object>();
      // Starts at 2 for the enclosing brackets and adds 1 per item for a separator.
      int encoded=2;
      foreach(AbilityEntityUpdate update in viewer.AbilityEntityPending){
        object transfer=new{sequence=update.Sequence,id=update.Id,value=update.Value};
        int size=System.Text.Encoding.UTF8.GetByteCount(Transport.Json(transfer));
        if(batch.Count>0&&encoded+size>2200)break;
        batch.Add(transfer);encoded+=size+1;if(batch.Count==2)break;
      }
      return batch;
    }
    /// <summary>
    /// Shot damage to an enemy device found by zone id, while it is alive and in its hittable
    /// window. Clones use a capsule test, and shields pick the nearest living section, replacing
    /// the reported part. Other devices use a sphere. Damage is the ladder's body value at the hit
    /// distance. Shooting an armed, untriggered mine sets it off, and hitting a clone reveals the
    /// shooter to the clone owner's team for 2 s.
    /// </summary>
    private static void DamageAbilityDevice(Match m,Player attacker,long id,int part,Dictionary<string,object> weapon,double[] origin,double[] dir,double maximum,long now){
      AbilityCast cast=m.Abilities.Find(a=>a.ZoneId==id&&(a.Kind=="trap"||a.Kind=="shield"||a.Kind=="mine"||a.Kind=="healbot"||a.Kind=="wall"||a.Kind=="dome"||a.Kind=="clone"||a.Kind=="sentry"||a.Kind=="pulse"||a.Kind=="reveal"||a.Kind=="seeker"||a.Kind=="reconflash")&&a.Position!=null&&a.Health>0&&(a.Kind=="mine"||a.Kind=="seeker"||a.TriggeredAt==0)&&now<a.Ends);
      if(cast==null||m.Players[cast.Source].Team==attacker.Team)return;
      if(cast.Kind=="seeker"&&cast.Stage!="seeking"&&cast.Stage!="draining")return;
      if(cast.Kind=="reveal"&&now>=cast.PlacedAt+2200)return;
      if(cast.Kind=="reconflash"&&(cast.Enhanced||now>=cast.PlacedAt+2500))return;
      if(cast.Kind=="pulse"&&now>=(cast.DeviceEnds>0?cast.DeviceEnds:cast.PlacedAt+11350))return;
      double distance;
      if(cast.Kind=="clone"){if(cast.Stage!="active")return;distance=CloneRay(cast,origin,dir);}
      else if(cast.Kind=="shield"){
        if(cast.Sections==null)return;distance=double.PositiveInfinity;
        for(int i=0;i<4;i++)if(cast.Sections[i]>0){double d=ShieldRay(cast,i,origin,dir);if(d<distance){distance=d;part=i;}}
        if(double.IsInfinity(distance))return;
      }else{
        // An attached seeker has radius 22 and an enhanced reveal a fixed small radius. Any other
        // device uses deviceRadius, defaulting to 35.
        Dictionary<string,object> zone=ObjectMap(cast.Definition["zone"]);double radius=cast.Kind=="seeker"&&cast.TriggeredAt>0?22:(cast.Kind=="reveal"&&cast.Enhanced?8.3781003952026367:Number(zone,"deviceRadius",35));
        if(cast.Kind=="dome"){if(now>=cast.PlacedAt+(long)((Number(zone,"windUp")+Number(zone,"activeDuration"))*1000))return;radius*=Math.Max(0,Math.Min(1,(now-cast.PlacedAt)/(Number(zone,"windUp")*1000.0)));}
        double[] center=new double[]{cast.Position[0],cast.Position[1],cast.Position[2]+Number(zone,"deviceOffsetZ",20)};
        double along=0,lateral=0;if(cast.Kind=="dome"&&Distance(origin,center)<radius)return;
        for(int i=0;i<3;i++){double d=center[i]-origin[i];along+=d*dir[i];lateral+=d*d;}
        lateral-=along*along;if(along<0||lateral>radius*radius)return;
        distance=Math.Max(0,along-Math.Sqrt(radius*radius-lateral));
      }
      if(distance>maximum)return;
      Dictionary<string,object> damage=(Dictionary<string,object>)((System.Collections.IList)weapon["damage"])[0];foreach(object value in (System.Collections.IList)weapon["damage"]){Dictionary<string,object> d=(Dictionary<string,object>)value;if(Number(d,"distance")<=distance/100.0)damage=d;}
      // A shield's health is recomputed as the sum of its four sections after the hit.
      if(cast.Kind=="shield"){cast.Sections[part]=Math.Max(0,cast.Sections[part]-(int)Number(damage,"body"));cast.Health=0;foreach(int section in cast.Sections)cast.Health+=section;}
      else cast.Health=Math.Max(0,cast.Health-(int)Number(damage,"body"));
      if(cast.Kind=="mine"&&cast.TriggeredAt>0)cast.Health=0;
      if(cast.Kind=="mine"&&cast.Health>0&&now>=cast.PlacedAt+(long)(Number(ObjectMap(cast.Definition["zone"]),"arming")*1000))TriggerMine(cast,now);
      if(cast.Kind=="clone"){
        attacker.Statuses.RemoveAll(status=>status.Item==cast.Item&&status.Body==attacker.ActiveBody);
        attacker.Statuses.Add(new AbilityStatus{Id=++m.AbilityStatusId,Item=cast.Item,Body=attacker.ActiveBody,Ends=now+2000,Duration=2,RevealTeam=m.Players[cast.Source].Team,RevealSource=cast.Source,RevealWall=true});
      }
      // A destroyed device winds down briefly: a seeker for 1.5 s, a pulse for 3 s, some kinds for
      // windDown, and others for 500 ms. Statuses tied to its zone are cleared, except for
      // reveals.
      if(cast.Health==0){
        if(cast.Kind=="seeker"){cast.Stage="destroyed";cast.DrainEnds=Math.Min(cast.DrainEnds,now);cast.Ends=Math.Min(cast.Ends,now+1500);}
        else if(cast.Kind=="pulse")cast.DeviceEnds=now+3000;
        else cast.Ends=now+(cast.Kind=="mine"||cast.Kind=="clone"||cast.Kind=="sentry"||cast.Kind=="reveal"||cast.Kind=="reconflash"?(long)(Number(ObjectMap(cast.Definition["zone"]),"windDown")*1000):500);
        if(cast.Kind!="reveal")foreach(Player p in m.Players.Values)p.Statuses.RemoveAll(s=>s.Zone==cast.ZoneId);
      }
    }
    /// <summary>
    /// Front of a wave moving at Speed from Origin, frozen once the wave ends.
    /// </summary>
    private static double[] PulsePosition(AbilityWave wave,long now){
      double t=Math.Max(0,(Math.Min(now,wave.Ends)-wave.At)/1000.0);
      return new double[]{wave.Origin[0]+wave.Direction[0]*wave.Speed*t,wave.Origin[1]+wave.Direction[1]*wave.Speed*t,wave.Origin[2]+wave.Direction[2]*wave.Speed*t};
    }
    /// <summary>
    /// Sends three waves, 1250 ms after placement and then every 3500 ms, each aimed at the owner's
    /// living body. Duration is the distance / 1250 s, clamped to 1..6 s. Example: 5000 units gives
    /// 4 s. When the owner is dead or the device is destroyed, the device shuts down 3 s later.
    /// </summary>
    private static void AdvancePulse(Match m,AbilityCast cast,long now){
      if(cast.Waves==null)cast.Waves=new System.Collections.Generic.List<AbilityWave>();
      Player source=m.Players[cast.Source];
      if(source.Health[0]<=0&&source.Health[1]<=0||cast.Health<=0){if(cast.DeviceEnds==0)cast.DeviceEnds=now+3000;return;}
      while(cast.Pulses<3&&now>=cast.PlacedAt+1250+cast.Pulses*3500){
        double[] target=source.Position[source.Health[source.ActiveBody]>0?source.ActiveBody:1-source.ActiveBody];
        if(target==null)return;
        long at=cast.PlacedAt+1250+cast.Pulses*3500;double d=Distance(target,cast.Position);
        double[] dir=d>1?new double[]{(target[0]-cast.Position[0])/d,(target[1]-cast.Position[1])/d,(target[2]-cast.Position[2])/d}:new double[]{1,0,0};
        long duration=(long)(Math.Max(1,Math.Min(6,d/1250))*1000);
        cast.Waves.Add(new AbilityWave{Id=++m.AbilityZoneId,At=at,Ends=at+duration,Ordinal=++cast.Pulses,Origin=(double[])cast.Position.Clone(),Direction=dir});
      }
    }
    /// <summary>
    /// Returns true whenever the id belongs to any live wave, even when the contact is then
    /// rejected, so it is never tried as a zone. The body position is the history entry nearest the
    /// detection time. The offset from the wave front is split into along, lateral and vertical
    /// parts. A sensor wave also needs the body inside its forward cone; a hit gives a 2.5 s
    /// reveal, a 20 s visual mark and a 2 s teammate ping. A pulse hit gives a 3 s reveal.
    /// </summary>
    private static bool ApplyPulseContact(Match m,Player p,int body,long id,long now,long detected){
      foreach(AbilityCast cast in new System.Collections.Generic.List<AbilityCast>(m.Abilities))
        if((cast.Kind=="pulse"||cast.Kind=="sensor")&&cast.Waves!=null)foreach(AbilityWave wave in cast.Waves) if(wave.Id==id){
          if(detected<wave.At||detected>=wave.Ends||p.Team==m.Players[cast.Source].Team||p.Health[body]<=0||p.Position[body]==null)return true;
          double[] player=p.Position[body];long best=long.MaxValue;
          foreach(History history in p.History){long distance=Math.Abs(history.At-detected);if(distance<best&&history.Position[body]!=null){player=history.Position[body];best=distance;}}
          double[] head=PulsePosition(wave,detected);
          double x=player[0]-head[0],y=player[1]-head[1],z=player[2]-head[2];
          double heading=Math.Atan2(wave.Direction[1],wave.Direction[0]),horizontal=Math.Sqrt(wave.Direction[0]*wave.Direction[0]+wave.Direction[1]*wave.Direction[1]);
          double along=x*wave.Direction[0]+y*wave.Direction[1]+z*wave.Direction[2];
          double lateral=-x*Math.Sin(heading)+y*Math.Cos(heading);
          double vertical=-(x*Math.Cos(heading)+y*Math.Sin(heading))*wave.Direction[2]+z*horizontal;
          if(cast.Kind=="sensor"){
            double lx=player[0]-wave.Origin[0],ly=player[1]-wave.Origin[1];
            double travel=lx*wave.Direction[0]+ly*wave.Direction[1],side=Math.Max(0,Math.Abs(-lx*wave.Direction[1]+ly*wave.Direction[0])-32);
            double reach=Math.Sqrt(travel*travel+side*side);
            if(travel<=0||reach>=1550||travel/Math.Max(0.001,reach)<=1550/Math.Sqrt(3324100)||Math.Abs(along)>72||Math.Abs(lateral)>532||Math.Abs(vertical)>676||!wave.Affected.Add(p.Id+":"+body))return true;
            p.Statuses.RemoveAll(status=>status.Item==cast.Item&&status.Body==body);
            p.Statuses.Add(new AbilityStatus{Id=++m.AbilityStatusId,Item=cast.Item,Variant="detected",Body=body,Zone=wave.Id,Ends=now+2500,Duration=2.5,RevealTeam=m.Players[cast.Source].Team,RevealSource=cast.Source});
            p.Statuses.Add(new AbilityStatus{Id=++m.AbilityStatusId,Item=cast.Item,Variant="visualize",Body=body,Zone=wave.Id,Ends=now+20000,Duration=20});
            m.Abilities.Add(new AbilityCast{Source=cast.Source,Target=p.Id,Item=cast.Item,Kind="ping",Body=body,Id=cast.Id,Started=now,Ends=now+2000,Definition=cast.Definition,Position=new double[]{player[0],player[1],player[2]+45},ZoneId=++m.AbilityZoneId});
            return true;
          }
          if(Math.Abs(along)>75+32*horizontal+76*Math.Abs(wave.Direction[2])||Math.Abs(lateral)>432||Math.Abs(vertical)>1500+32*Math.Abs(wave.Direction[2])+76*horizontal||!wave.Affected.Add(p.Id+":"+body))return true;
          p.Statuses.RemoveAll(status=>status.Item==cast.Item&&status.Body==body);
          p.Statuses.Add(new AbilityStatus{Id=++m.AbilityStatusId,Item=cast.Item,Body=body,Zone=cast.ZoneId,Ends=now+3000,Duration=3,RevealTeam=m.Players[cast.Source].Team,RevealSource=cast.Source});
          return true;
        }
      return false;
    }
    /// <summary>
    /// Attaches to the first enemy body that enters within 6 s of placement. Only one seeker at a
    /// time drains a given body; a later one attaches without damage or status. The drain runs 2.5
    /// s, and the cast ends 1.5 s after it.
    /// </summary>
    private static void AttachSeeker(Match m,AbilityCast cast,Player p,int body,long now){
      if(cast.Health<=0||cast.TriggeredAt>0||now>=cast.PlacedAt+FlightMs||p.Team==m.Players[cast.Source].Team||p.Health[body]<=0||!InsideAbilityZone(cast,p,body,now))return;
      cast.DrainApplied=!m.Abilities.Exists(other=>other!=cast&&other.Kind=="seeker"&&other.DrainApplied&&other.TriggeredAt>0&&other.Target==p.Id&&other.TargetBody==body&&other.Health>0&&now<other.DrainEnds);
      cast.Target=p.Id;cast.TargetBody=body;cast.TriggeredAt=now;cast.DrainEnds=now+2500;cast.NextTick=now;cast.Ends=cast.DrainEnds+1500;cast.Stage="draining";
      if(cast.DrainApplied)p.Statuses.Add(new AbilityStatus{Id=++m.AbilityStatusId,Item=cast.Item,Body=body,Zone=cast.ZoneId,Ends=cast.DrainEnds,Duration=2.5});
    }
    /// <summary>
    /// Shuts down when the owner has no living body or the seeker is destroyed. While attached with
    /// drain applied, it deals zone damage every 500 ms until DrainEnds, skipping ticks during
    /// invulnerability.
    /// </summary>
    private static void AdvanceSeeker(Match m,AbilityCast cast,long now){
      Player source=m.Players[cast.Source];
      if(source.Health[0]<=0&&source.Health[1]<=0||cast.Health<=0){
        if(cast.Stage!="shutdown"&&cast.Stage!="destroyed"){
          cast.Stage=cast.Health<=0?"destroyed":"shutdown";cast.DrainEnds=Math.Min(cast.DrainEnds,now);cast.Ends=Math.Min(cast.Ends,now+1500);
          foreach(Player p in m.Players.Values)p.Statuses.RemoveAll(s=>s.Item==cast.Item&&s.Zone==cast.ZoneId);
        }
        return;
      }
      if(cast.Stage=="shutdown"||cast.Stage=="destroyed")return;
      if(cast.TriggeredAt==0){cast.Stage=now<cast.PlacedAt+FlightMs?"seeking":"shutdown";return;}
      Player target=m.Players[cast.Target];
      while(cast.DrainApplied&&cast.NextTick<=now&&cast.NextTick<cast.DrainEnds&&target.Health[cast.TargetBody]>0&&m.Phase==4){
        if(target.Invulnerable[cast.TargetBody]<=cast.NextTick)ApplyAbilityDamage(m,cast,target,cast.TargetBody,cast.NextTick);
        cast.NextTick+=500;
      }
      cast.Stage=now<cast.DrainEnds?"draining":"shutdown";
    }
    /// <summary>
    /// Reveals each enemy body once per cast, only between 1.2 s and 2.2 s after placement, for 2.5
    /// s and through walls.
    /// </summary>
    private static void ApplyReconReveal(Match m,AbilityCast zone,Player p,int body,long now){
      if(zone.Health<=0||now<zone.PlacedAt+1200||now>=zone.PlacedAt+2200||p.Team==m.Players[zone.Source].Team||p.Health[body]<=0||!zone.Affected.Add(p.Id+":"+body))return;
      p.Statuses.RemoveAll(status=>status.Item==zone.Item&&status.Body==body);
      p.Statuses.Add(new AbilityStatus{Id=++m.AbilityStatusId,Item=zone.Item,Body=body,Zone=zone.ZoneId,Ends=now+2500,Duration=2.5,RevealTeam=m.Players[zone.Source].Team,RevealSource=zone.Source,RevealWall=true});
    }
    /// <summary>
    /// Scans enemies on the server as well, so a reveal works without client contacts for fresh
    /// bodies in the live phase.
    /// </summary>
    private static void AdvanceReconReveal(Match m,AbilityCast cast,long now){
      foreach(Player p in m.Players.Values) if(p.Team!=m.Players[cast.Source].Team&&p.Round==m.Round&&p.Phase==4&&now-p.Seen<=PutDownWeaponsMs) for(int b=0;b<2;b++)
        if(InsideAbilityZone(cast,p,b,now))ApplyReconReveal(m,cast,p,b,now);
    }
    /// <summary>
    /// Cubic Hermite interpolation over scanCurve keys, using index 3 of the earlier key and index
    /// 2 of the later key as tangents. The result is clamped to 0.01..1, and after the last key it
    /// is 1.
    /// </summary>
    private static double ReconScanScale(Dictionary<string,object> d,double t){
      System.Collections.IList k=(System.Collections.IList)d["scanCurve"];
      for(int i=1;i<k.Count;i++){
        System.Collections.IList a=(System.Collections.IList)k[i-1],b=(System.Collections.IList)k[i];
        double h=Convert.ToDouble(b[0]);if(t>h)continue;
        double f=Convert.ToDouble(a[0]),x=(t-f)/(h-f),x2=x*x,x3=x2*x;
        return Math.Max(0.01,Math.Min(1,(2*x3-3*x2+1)*Convert.ToDouble(a[1])+(x3-2*x2+x)*(h-f)*Convert.ToDouble(a[3])+(-2*x3+3*x2)*Convert.ToDouble(b[1])+(x3-x2)*(h-f)*Convert.ToDouble(b[2])));
      }return 1;
    }
    /// <summary>
    /// Sweep angle in degrees, added to the sentry's yaw. The curve starts after the 2 s arming
    /// time and repeats every 4 s, using the same Hermite form as ReconScanScale; past the last key
    /// it gives 0.
    /// </summary>
    private static double SentryAngle(AbilityCast cast,long now){
      Dictionary<string,object> z=ObjectMap(cast.Definition["zone"]);
      System.Collections.IList k=(System.Collections.IList)z["scanCurve"];
      double t=Math.Max(0,(now-cast.PlacedAt-2000)/1000.0)%4;
      System.Collections.IList a=(System.Collections.IList)k[0];
      for(int i=1;i<k.Count;i++){
        System.Collections.IList b=(System.Collections.IList)k[i];
        double h=Convert.ToDouble(a[0]),x=Convert.ToDouble(b[0]);
        if(t>x){a=b;continue;}
        double f=(t-h)/(x-h),f2=f*f,f3=f2*f;
        return (2*f3-3*f2+1)*Convert.ToDouble(a[1])+(f3-2*f2+f)*(x-h)*Convert.ToDouble(a[3])+(-2*f3+3*f2)*Convert.ToDouble(b[1])+(f3-f2)*(x-h)*Convert.ToDouble(b[2]);
      }return 0;
    }
    /// <summary>
    /// Samples the 100 ms before detection in 10 ms steps, using the historical position nearest
    /// the detection time. A hit needs 8..2532 units along the beam and a half-width of 57 plus 0.6
    /// per ms of report age, capped at +150. A hit gives a 1.25 s status that is not renewed while
    /// it lasts, and Pulses counts hits.
    /// </summary>
    private static void ApplySentryContact(Match m,AbilityCast cast,Player p,int body,long now,long detected){
      if(m.Players[cast.Source].Team==p.Team||detected<cast.PlacedAt+2000||cast.Health<=0)return;
      double[] player=p.Position[body];long best=long.MaxValue;
      foreach(History h in p.History){long d=Math.Abs(h.At-detected);if(d<best&&h.Position[body]!=null){player=h.Position[body];best=d;}}
      double dx=player[0]-cast.Position[0],dy=player[1]-cast.Position[1],half=57+Math.Min(150,(now-detected)*0.6);
      bool hit=false;
      for(long t=detected-100;t<=detected&&!hit;t+=10){
        if(t<cast.PlacedAt+2000)continue;
        double a=((cast.Rotation==null?0:cast.Rotation[1])+SentryAngle(cast,t))*Math.PI/180;
        double along=dx*Math.Cos(a)+dy*Math.Sin(a),lateral=-dx*Math.Sin(a)+dy*Math.Cos(a);
        hit=along>=8&&along<=2532&&Math.Abs(lateral)<=half;
      }
      if(!hit)return;
      AbilityStatus status=p.Statuses.Find(s=>s.Zone==cast.ZoneId&&s.Body==body);
      if(status!=null&&now<status.Ends)return;
      p.Statuses.RemoveAll(s=>s.Zone==cast.ZoneId&&s.Body==body);
      p.Statuses.Add(new AbilityStatus{Id=++m.AbilityStatusId,Item=cast.Item,Body=body,Zone=cast.ZoneId,Ends=now+1250,Duration=1.25});cast.Pulses++;
    }
    /// <summary>
    /// Capsule test: a vertical cylinder side of radius r within ±h, plus two end spheres, where h
    /// = halfHeight - r (or 48 - r when crouched). The result is the nearest non-negative hit
    /// distance, or infinity.
    /// </summary>
    private static double CloneRay(AbilityCast cast,double[] origin,double[] direction){
      Dictionary<string,object> zone=ObjectMap(cast.Definition["zone"]);double r=Number(zone,"radius"),h=(cast.Crouched?48:Number(zone,"halfHeight"))-r;
      double dx=origin[0]-cast.Position[0],dy=origin[1]-cast.Position[1],dz=origin[2]-cast.Position[2],best=double.PositiveInfinity;
      double a=direction[0]*direction[0]+direction[1]*direction[1],p=dx*direction[0]+dy*direction[1],c=dx*dx+dy*dy-r*r,D=p*p-a*c;
      if(a>1e-9&&D>=0)foreach(double root in new double[]{(-p-Math.Sqrt(D))/a,(-p+Math.Sqrt(D))/a}){double z=dz+root*direction[2];if(root>=0&&Math.Abs(z)<=h)best=Math.Min(best,root);}
      foreach(double end in new double[]{-h,h}){
        double ez=dz-end,b=-(dx*direction[0]+dy*direction[1]+ez*direction[2]),C=dx*dx+dy*dy+ez*ez-b*b;
        if(C<=r*r){double q=Math.Sqrt(Math.Max(0,r*r-C)),root=b-q;if(root<0)root=b+q;if(root>=0)best=Math.Min(best,root);}
      }return best;
    }
    /// <summary>
    /// Moves the ray into one section's frame: the pivot offset is turned by the shield yaw, and
    /// the axes by yaw plus the section's angle plus meshYaw. A slab test against meshMin and
    /// meshMax follows. The result is the entry distance (0 when the origin is inside) or infinity.
    /// </summary>
    private static double ShieldRay(AbilityCast cast,int part,double[] origin,double[] direction){
      Dictionary<string,object> zone=ObjectMap(cast.Definition["zone"]);
      System.Collections.IList pivot=(System.Collections.IList)zone["pivot"],angles=(System.Collections.IList)zone["angles"],min=(System.Collections.IList)zone["meshMin"],max=(System.Collections.IList)zone["meshMax"];
      double yaw=cast.Yaw*Math.PI/180,local=yaw+(Convert.ToDouble(angles[part])+Number(zone,"meshYaw"))*Math.PI/180,c=Math.Cos(local),s=Math.Sin(local);
      double[] pivotPosition=new double[]{cast.Position[0]+Math.Cos(yaw)*Convert.ToDouble(pivot[0])-Math.Sin(yaw)*Convert.ToDouble(pivot[1]),
        cast.Position[1]+Math.Sin(yaw)*Convert.ToDouble(pivot[0])+Math.Cos(yaw)*Convert.ToDouble(pivot[1]),cast.Position[2]+Convert.ToDouble(pivot[2])};
      double dx=origin[0]-pivotPosition[0],dy=origin[1]-pivotPosition[1],dz=origin[2]-pivotPosition[2];
      double[] o=new double[]{dx*c+dy*s,-dx*s+dy*c,dz};
      double[] d=new double[]{direction[0]*c+direction[1]*s,-direction[0]*s+direction[1]*c,direction[2]};
      double tNear=0,tFar=double.PositiveInfinity;
      for(int i=0;i<3;i++) if(Math.Abs(d[i])<1e-8){if(o[i]<Convert.ToDouble(min[i])||o[i]>Convert.ToDouble(max[i]))return double.PositiveInfinity;}
      else{double t1=(Convert.ToDouble(min[i])-o[i])/d[i],t2=(Convert.ToDouble(max[i])-o[i])/d[i];if(t1>t2){double t=t1;t1=t2;t2=t;}
        tNear=Math.Max(tNear,t1);tFar=Math.Min(tFar,t2);if(tNear>tFar)return double.PositiveInfinity;}
      return tNear;
    }

    /// <summary>
    /// Catches the same parse errors as Update, so a bad ability section leaves shot handling
    /// intact.
    /// </summary>
    private void SafeUpdateAbilities(Match m,Player p,Dictionary<string,object> roster,Dictionary<string,object> report,long now,long senderNow,bool allReady){
      try{UpdateAbilities(m,p,roster,report,now,senderNow,allReady);}
      catch(ArgumentException){}catch(InvalidCastException){}catch(System.Collections.Generic.KeyNotFoundException){}
      catch(OverflowException){}catch(FormatException){}
    }
    /// <summary>
    /// Overheal absorbs damage first, and the absorbed amount is returned so callers can subtract
    /// it.
    /// </summary>
    private static int SpendOverheal(Player p,int body,int damage){
      int amount=Math.Min(damage,p.OverhealCount[body]);p.OverhealCount[body]-=amount;return amount;
    }
    /// <summary>
    /// A dead body loses drain and overheal. Drain is given back once DrainEnds passes, capped at
    /// 100, and overheal decays by one point every 750 ms.
    /// </summary>
    private static void AdvanceSiphonHealth(Player p,long now){
      for(int body=0;body<2;body++){
        if(p.Health[body]<=0){p.DrainCount[body]=p.OverhealCount[body]=0;continue;}
        if(p.DrainCount[body]>0&&now>=p.DrainEnds[body]){p.Health[body]=Math.Min(100,p.Health[body]+p.DrainCount[body]);p.DrainCount[body]=0;}
        while(p.OverhealCount[body]>0&&now>=p.OverhealNext[body]){p.OverhealCount[body]--;p.OverhealNext[body]+=750;}
      }
    }
    /// <summary>
    /// Spends a 40-point budget on each living body of the owner: first healing up to 100 minus
    /// drain, then cancelling drain, then adding overheal up to 25. Example: health 70 with drain
    /// 10 heals 20, cancels the 10 drain to reach 100, and adds 10 overheal.
    /// </summary>
    private static void SiphonHeal(Match m,AbilityCast cast,Player source,long now){
      for(int body=0;body<2;body++) if(source.Health[body]>0){
        int restored=Math.Min(40,100-source.DrainCount[body]-source.Health[body]);source.Health[body]+=restored;int remaining=40-restored;
        if(restored>0)source.Statuses.Add(new AbilityStatus{Id=++m.AbilityStatusId,Item=cast.Item,Variant="healVisual",Body=body,Zone=cast.ZoneId,Ends=now+PutDownWeaponsMs,Duration=1});
        int removed=Math.Min(remaining,source.DrainCount[body]);source.DrainCount[body]-=removed;source.Health[body]+=removed;remaining-=removed;
        int overshoot=Math.Min(remaining,25-source.OverhealCount[body]);
        if(overshoot>0){source.OverhealCount[body]+=overshoot;source.OverhealNext[body]=now+750;}
      }
    }
    /// <summary>
    /// Box that moves forward from 50 units ahead of the device at 1750 units/s along its pitch and
    /// yaw. It is tested against the history position nearest the sample time.
    /// </summary>
    private static bool InsideSiphonAt(AbilityCast cast,Player p,int body,long at){
      double pitch=cast.Rotation[0]*Math.PI/180,yaw=cast.Rotation[1]*Math.PI/180,cp=Math.Cos(pitch),sp=Math.Sin(pitch),cy=Math.Cos(yaw),sy=Math.Sin(yaw);
      double[] best=p.Position[body];long bestDistance=long.MaxValue;
      foreach(History h in p.History){long distance=Math.Abs(h.At-at);if(distance<bestDistance&&h.Position[body]!=null){best=h.Position[body];bestDistance=distance;}}
      double so=(at-cast.PlacedAt)/1000.0*1750+50,x=best[0]-cast.Position[0],y=best[1]-cast.Position[1],z=best[2]-cast.Position[2];
      double forward=(x*cy+y*sy)*cp+z*sp-so,right=-x*sy+y*cy,up=-(x*cy+y*sy)*sp+z*cp;
      double half=p.Crouched[body]?48:76;
      return Math.Abs(forward)<=40+32*Math.Abs(cp)+half*Math.Abs(sp)&&Math.Abs(right)<=232&&Math.Abs(up)<=175+32*Math.Abs(sp)+half*Math.Abs(cp);
    }
    /// <summary>
    /// Sweeps in 25 ms steps from the last scan, looking back no more than 500 ms and only over the
    /// first 1.6 s. Each enemy body is hit once. The drain takes up to 20 points, leaves at least 1
    /// health, is absorbed by overheal first, and is returned after 5 s. The owner's heal happens
    /// once per cast, on the first hit.
    /// </summary>
    private static void AdvanceSiphon(Match m,AbilityCast cast,long now){
      Player source=m.Players[cast.Source];if(cast.Rotation==null)return;
      foreach(Player p in m.Players.Values)if(p.Team!=source.Team&&now-p.Seen<=PutDownWeaponsMs)for(int body=0;body<2;body++){
        string key=p.Id+":"+body;if(p.Position[body]==null||p.Health[body]<=0||cast.Affected.Contains(key))continue;
        long last;if(!cast.SiphonScans.TryGetValue(key,out last))last=cast.PlacedAt;
        long until=Math.Min(now,cast.PlacedAt+1599);bool hit=false;
        for(long t=Math.Max(last,Math.Max(cast.PlacedAt,now-500));t<=until;t+=25)if(InsideSiphonAt(cast,p,body,t)){hit=true;break;}
        cast.SiphonScans[key]=until;
        if(!hit)continue;
        cast.Affected.Add(key);int amount=Math.Min(20,p.Health[body]-1);amount-=SpendOverheal(p,body,amount);
        if(amount>0){int added=Math.Min(amount,20-p.DrainCount[body]);p.DrainCount[body]+=added;p.Health[body]-=added;p.DrainEnds[body]=now+5000;}
        if(!cast.SiphonHealed){cast.SiphonHealed=true;SiphonHeal(m,cast,source,now);}
      }
    }
    /// <summary>
    /// The plain flash is a sphere around the device, padded for body height. The enhanced flash is
    /// a forward box along the device yaw.
    /// </summary>
    private static bool InsideReconFlash(AbilityCast cast,Player p,int body){
      if(p.Position[body]==null||p.Health[body]<=0)return false;
      double[] q=p.Position[body];double x=q[0]-cast.Position[0],y=q[1]-cast.Position[1],z=q[2]-cast.Position[2],half=p.Crouched[body]?48:76;
      if(!cast.Enhanced){double h=Math.Max(0,Math.Abs(z)-half);return x*x+y*y+h*h<=535824;}
      double yaw=(cast.Rotation==null?0:cast.Rotation[1])*Math.PI/180;
      double forward=x*Math.Cos(yaw)+y*Math.Sin(yaw)-7.5,right=-x*Math.Sin(yaw)+y*Math.Cos(yaw);
      return forward>=-32&&forward<=1792&&Math.Abs(right)<=240+42&&Math.Abs(z+300)<=500+half;
    }
    /// <summary>
    /// Active at 1.25 s (1 s when enhanced). Statuses are applied only in the 500 ms after that and
    /// end 2.5 s after activation. No team check is made, so every fresh body inside is affected. A
    /// longer existing status of the item is kept.
    /// </summary>
    private static void AdvanceReconFlash(Match m,AbilityCast cast,long now){
      long active=cast.PlacedAt+(cast.Enhanced?1000:1250);
      cast.Stage=!cast.Enhanced&&cast.Health<=0?"destroyed":(now<active?"charging":(now<cast.PlacedAt+(cast.Enhanced?3500:2500)?"flashing":"windingDown"));
      if(cast.Stage=="destroyed"||now<active||now>active+500)return;
      cast.TriggeredAt=active;
      foreach(Player p in m.Players.Values)for(int body=0;body<2;body++){
        string key=p.Id+":"+body;
        if(cast.Affected.Contains(key)||now-p.Seen>PutDownWeaponsMs||!InsideReconFlash(cast,p,body)||now>=active+2500)continue;
        cast.Affected.Add(key);
        AbilityStatus existing=p.Statuses.Find(s=>s.Item==cast.Item&&s.Body==body);
        if(existing!=null&&existing.Ends>active)continue;
        p.Statuses.RemoveAll(s=>s.Item==cast.Item&&s.Body==body);
        p.Statuses.Add(new AbilityStatus{Id=++m.AbilityStatusId,Item=cast.Item,Body=body,Zone=cast.ZoneId,Ends=active+2500,Duration=(active+2500-now)/1000.0});
      }
    }
    /// <summary>
    /// If the cast body dies before the marker is used, the anchor stays for 6 s, then 3 s once the
    /// other body is taken over. After the marker, the other body's buff starts when that body is
    /// controlled or when the grace ends. Each body's status mirrors BuffEnds, and Ends covers the
    /// buffs and anchor + 1 s.
    /// </summary>
    private static void AdvanceReflection(Match m,AbilityCast cast,Player source,long now){
      int other=1-cast.Body;
      if(source.Health[cast.Body]<=0&&!cast.FirstDead&&cast.Position!=null&&!cast.MarkerUsed&&now<cast.AnchorEnds){cast.FirstDead=true;cast.AnchorEnds=now+FlightMs;}
      if(cast.FirstDead&&!cast.MarkerUsed&&!cast.OtherControlled&&now<cast.AnchorEnds&&source.ActiveBody==other){
        cast.OtherControlled=true;cast.AnchorEnds=now+3000;
      }
      if(cast.MarkerUsed&&!cast.OtherBuffStarted&&(source.ActiveBody==other||now>=cast.OtherGrace)){
        cast.OtherBuffStarted=true;cast.BuffEnds[other]=now+8000;
      }
      for(int body=0;body<2;body++){
        if(source.Health[body]<=0)cast.BuffEnds[body]=0;
        AbilityStatus existing=source.Statuses.Find(s=>s.Item==cast.Item&&s.Cast==cast.Id&&s.Body==body);
        if(cast.BuffEnds[body]>now&&(existing==null||existing.Ends!=cast.BuffEnds[body])){
          if(existing!=null)source.Statuses.Remove(existing);
          source.Statuses.Add(new AbilityStatus{Id=++m.AbilityStatusId,Cast=cast.Id,Item=cast.Item,Body=body,Ends=cast.BuffEnds[body],Duration=(cast.BuffEnds[body]-now)/1000.0});
        }
      }
      cast.Ends=Math.Max(Math.Max(cast.BuffEnds[0],cast.BuffEnds[1]),cast.Position==null?0:cast.AnchorEnds+PutDownWeaponsMs);
    }
    /// <summary>
    /// A kill renews every live buff of the killer's reflections to 8 s, and extends the anchor
    /// when the cast body's buff was live before the marker or any death.
    /// </summary>
    private static void ReflectionKill(Match m,Player source,long now){
      foreach(AbilityCast cast in m.Abilities) if(cast.Source==source.Id&&cast.Kind=="reflection"){
        bool killedActive=false;
        for(int body=0;body<2;body++) if(source.Health[body]>0&&cast.BuffEnds[body]>now){
          cast.BuffEnds[body]=now+8000;if(body==cast.Body)killedActive=true;
        }
        if(killedActive&&!cast.MarkerUsed&&!cast.FirstDead)cast.AnchorEnds=now+8000;
        AdvanceReflection(m,cast,source,now);
      }
    }
    /// <summary>
    /// Returns 1.2 while any of the player's reflections buffs that body; Update divides the shot
    /// interval by it.
    /// </summary>
    private static double ReflectionFireRate(Match m,Player source,int body,long now){
      foreach(AbilityCast cast in m.Abilities)if(cast.Kind=="reflection"&&cast.Source==source.Id&&cast.BuffEnds[body]>now)return 1.2;
      return 1;
    }

    /// <summary>
    /// Per-player state. Each two-element array is indexed by body, 0 or 1.
    /// </summary>
    private sealed class Player {
      public string Id;
      public int Team, Phase, Kills, Deaths, Damage;
      public long Seen, Ack, LastShotAt, EventAck, FireAck;
      public string Weapon, Sponsor;
      public int ActiveBody;
      public long AbilityAck, SightAt;
      public bool AbilityEntityProtocol;
      public string AbilityEntitySession;
      public long AbilityEntityAck, AbilityEntitySequence;
      /// <summary>
      /// -1 until the first report; Update sets it to the client's round.
      /// </summary>
      public int Round = -1;
      public HashSet<string> Sight = new HashSet<string>();
      public Dictionary<string, int> AbilityStock = new Dictionary<string, int>();
      public Dictionary<string, int> AbilityBuyPhaseUses = new Dictionary<string, int>();
      public Dictionary<string, long> AbilityReady = new Dictionary<string, long>();
      public Dictionary<string, AbilityRecharge> AbilityRecharge = new Dictionary<string, AbilityRecharge>();
      public long[] Invulnerable = new long[2];
      public long[] InvulnerableCast = new long[2];
      /// <summary>
      /// Null per body until the first report; Begin does not reset it.
      /// </summary>
      public double[][] Position = new double[2][];
      public bool[] Crouched = new bool[2];
      public Dictionary<string, long> ZoneContacts = new Dictionary<string, long>();
      public Dictionary<string, long> ZoneTicks = new Dictionary<string, long>();
      public List<AbilityStatus> Statuses = new List<AbilityStatus>();
      public Dictionary<long, string> AbilityEntityConfirmed = new Dictionary<long, string>();
      public List<AbilityEntityUpdate> AbilityEntityPending = new List<AbilityEntityUpdate>();
      public int[] Health = new int[]{100, 100};
      public int[] Armor = new int[2];
      public int[] DrainCount = new int[2];
      public int[] OverhealCount = new int[2];
      public long[] DrainEnds = new long[2];
      public long[] OverhealNext = new long[2];
      public double[][] CloneOrigins = new double[2][];
      public long[] CloneMovedAt = new long[2];
      /// <summary>
      /// Latest 8 reported poses, oldest first.
      /// </summary>
      public List<History> History = new List<History>();
    }

    private sealed class History {
      public long At;
      public double[][] Position;
      public bool[] Crouched;
    }

    /// <summary>
    /// Phase 3 is buy, 4 live, 5 post-round and 6 match over. Round -1 means not started, and
    /// MatchWinner -2 means undecided.
    /// </summary>
    private sealed class Match {
      public string Map;
      public int Phase, Reason;
      public long Deadline, EventId, FireId, AbilityZoneId, AbilityStatusId, Now;
      public int Round = -1;
      public int Winner = -1;
      public int[] Score = new int[2];
      public List<object> Fires = new List<object>();
      public List<object> Events = new List<object>();
      public Dictionary<string, Player> Players = new Dictionary<string, Player>();
      public Objective Bomb = new Objective();
      public int MatchWinner = -2;
      public List<AbilityCast> Abilities = new List<AbilityCast>();
    }

    /// <summary>
    /// Stage takes "held", "dropped", "planting", "planted", "defusing", "defused" or "exploded".
    /// User is the player holding a plant or defuse.
    /// </summary>
    private sealed class Objective {
      public string Carrier, Planter, User, Dropper;
      public int Body, Revision, DropBody;
      public long Started, LastHold, Fuse, Progress, PickupAfter;
      public double[] Position, HoldPosition;
      public double Yaw;
      public string Stage = "held";
      public int Site = -1;
    }

    private sealed class AbilityRecharge {
      public long Next, Period;
      public int Maximum;
    }

    /// <summary>
    /// Value null marks a deletion, and Json is the text compared against the confirmed copy.
    /// </summary>
    private sealed class AbilityEntityUpdate {
      public long Sequence, Id;
      public string Json;
      public object Value;
    }

    /// <summary>
    /// RevealTeam -1 means the status reveals nothing; otherwise Snapshot shows the body to that
    /// team.
    /// </summary>
    private sealed class AbilityStatus {
      public long Id, Ends;
      public int Body;
      public bool RevealWall;
      public string Item, RevealSource, Variant;
      public double Duration;
      public long Zone, Cast;
      public int RevealTeam = -1;
    }

    /// <summary>
    /// Speed 1250 applies to pulse waves; sensor waves set 1800. Affected makes a wave hit each
    /// body once.
    /// </summary>
    private sealed class AbilityWave {
      public long Id, At, Ends;
      public int Ordinal;
      public double[] Origin, Direction;
      public double Speed = 1250;
      public HashSet<string> Affected = new HashSet<string>();
    }

    /// <summary>
    /// One ability use. Position stays null until placed, and ZoneId identifies it in contacts,
    /// shots and snapshots. Many fields apply only to certain values of Kind.
    /// </summary>
    private sealed class AbilityCast {
      public bool Passive;
      public int CopyBody;
      public double[] CloneOrigin, ShellAt;
      public bool SiphonHealed;
      public List<AbilityWave> Waves;
      public int TargetBody;
      public long DrainEnds;
      public bool DrainApplied;
      public double[] ReflectionDestination;
      public long[] BuffEnds;
      public long AnchorEnds, OtherGrace;
      public bool FirstDead, OtherControlled, OtherBuffStarted, MarkerUsed;
      public string Source, Target, Item, Kind, Stage, Weapon;
      public bool Crouched, Walking, ADS, Fast, Enhanced;
      public int Body;
      public long Id, Started, NextTick, Ends;
      public double Period, Carry;
      public Dictionary<string, object> Definition;
      public double[] LaunchPosition, LaunchVelocity;
      public double LaunchGravity;
      public long LaunchedAt, FlightId;
      public bool Underhand;
      public double[] Origin, Position, Rotation;
      public double[][] Points;
      public long ZoneId, PlacedAt, TriggeredAt, MovedAt, DeviceEnds;
      public int Health;
      public int[] Sections;
      public double Yaw;
      public bool Armed;
      public int Pulses;
      public Dictionary<string, long> SiphonScans = new Dictionary<string, long>();
      public HashSet<int> Parts = new HashSet<int>();
      public HashSet<string> Affected = new HashSet<string>();
    }
  }
}
