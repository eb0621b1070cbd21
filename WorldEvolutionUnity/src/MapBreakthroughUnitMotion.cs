/*
 * Keeps a short, time-limited list of motion cues for cultivators whose breakthrough succeeded or
 * was confirmed failed, and turns each cue into a jitter offset used when drawing that unit.
 * Accept is fed each world snapshot: it spots a new world or a rewind, records each new event id
 * once in a shared set, and starts cues on the combat presentation clock. HasActiveUnit and
 * UnitOffset read the same cue list, prune expired cues first, and answer only for the world
 * identity Accept last saw.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace WorldEvolution.Unity
{
    /// <summary>
    /// Short-lived, presentation-only movement cue for highly confirmed cultivator breakthrough results.
    /// </summary>
    internal static class MapBreakthroughUnitMotion
    {
        internal const float GatheringSeconds = 1.35f;
        internal const float MotionSeconds = 1.6f;
        private sealed class Cue { internal string id;internal int person;internal float bornAt,duration;}
        private static readonly List<Cue> Cues=new List<Cue>();
        /// <summary>
        /// Event ids already handled, so an event that stays in later snapshots starts at most one
        /// cue.
        /// </summary>
        private static readonly HashSet<string> Seen=new HashSet<string>();
        private static string _world;
        /// <summary>
        /// Packed calendar position from the last Accept, kept to detect the world moving
        /// backwards.
        /// </summary>
        private static long _day;
        private static float _clock;
        internal static int ActiveCount { get { Prune();return Cues.Count; } }
        internal static void Clear()
        {
            Cues.Clear();Seen.Clear();_world=null;_day=0L;_clock=0f;
        }
        internal static void Accept(WorldData world)
        {
            if(world==null||!world.isCultivation)
                {
                    Clear();
                    return;
                }
            float clock=MapMilitaryOverlay.CombatPresentationTime;
            string identity=world.worldId+":"+world.seed;
            // Packs months and day into one ordered number, e.g. 10 elapsed months and day 5 give
            // 325.
            long day=unchecked(world.elapsedMonths*32L+(long)Mathf.Max(1,world.day));
            long previous=_day;
            // A different world or seed, an earlier day or an earlier clock all mean the saved
            // cues and ids no longer apply.
            bool reset=_world!=identity||day<_day||clock<_clock;
            if(reset)Clear();
            _world=identity;
            _day=day;
            _clock=clock;
            Prune();
            if(world.events!=null)
            {
                for(int a=0;a<world.events.Length;a++)
                {
                    WorldEventData e=world.events[a];
                    bool success=e!=null&&e.type=="Breakthrough";
                    if(!success&&!MapBreakthroughFailureEffects.IsConfirmedFailure(e))continue;
                    if(e.cultivatorId<=0||string.IsNullOrEmpty(e.id)||Seen.Contains(e.id))continue;
                    // Uses month minus one to line up with the world's packed day; future-stamped
                    // events are skipped before being marked seen, so they can still start a cue
                    // later.
                    long stamp=unchecked((long)Mathf.Max(0,e.elapsedMonth-1)*32L+(long)Mathf.Max(1,e.day));
                    if(stamp>day)continue;
                    Seen.Add(e.id);
                    // After a reset, or for events more than one packed day older than the last
                    // snapshot, the id is only marked seen, so a reload or catch-up replays no old
                    // motion.
                    if(reset||stamp<previous-1L||IsDead(world,e.cultivatorId))continue;
                    // At most six cues live at once, and the oldest is dropped first.
                    if(Cues.Count>=6)Cues.RemoveAt(0);
                    Cues.Add(new Cue{id=e.id,person=e.cultivatorId,bornAt=clock,duration=success?3.6f:4.6f});
                }
                // Past 1024 ids, only ids still present in this snapshot or held by a cue are
                // kept, so the set stops growing without letting a present event cue again.
                if(Seen.Count>1024)
                {
                    HashSet<string> current=new HashSet<string>();
                    for(int a=0;a<world.events.Length;a++)
                        if(world.events[a]!=null&&!string.IsNullOrEmpty(world.events[a].id))current.Add(world.events[a].id);
                    foreach(Cue c in Cues)current.Add(c.id);
                    Seen.IntersectWith(current);
                }
            }
            Cues.RemoveAll(c=>IsDead(world,c.person));
        }
        private static bool IsDead(WorldData world,int id)
        {
            return world.deceased!=null&&Array.Exists(world.deceased,p=>p!=null&&p.id==id&&p.isDead)||
                   world.armies!=null&&Array.Exists(world.armies,p=>p!=null&&p.id==id&&(p.isDead||p.health<=0d));
        }
        private static void Prune()
        {
            float now=MapMilitaryOverlay.CombatPresentationTime;
            // Drops cues whose age has reached their duration, and cues born after the current
            // clock, as after a clock rewind.
            Cues.RemoveAll(c=>now<c.bornAt||now-c.bornAt>=c.duration);
        }
        internal static bool HasActiveUnit(WorldData world,int personId)
        {
            if(world==null||!world.isCultivation||_world!=world.worldId+":"+world.seed)return false;
            Prune();
            for(int a=0;a<Cues.Count;a++)if(Cues[a].person==personId)return true;
            return false;
        }
        internal static Rect UnitDrawRect(WorldData world,FieldArmyData person,Rect bounds,float zoom)
        {
            if(person==null||person.isDead||person.health<=0d||!MapVisualRenderer.IsCultivationAtlas)return bounds;
            return new Rect(bounds.position+UnitOffset(world,person.id,zoom),bounds.size);
        }
        internal static Vector2 UnitOffset(WorldData world,int personId,float zoom)
        {
            if(world==null||!world.isCultivation||_world!=world.worldId+":"+world.seed)return Vector2.zero;
            Prune();
            // The newest cue for the person wins; zoom scales the motion by its square root within
            // 1 to 1.4, e.g. zoom 1.5 gives about 1.22 and zoom 4 is capped at 1.4.
            for(int a=Cues.Count-1;a>=0;a--)if(Cues[a].person==personId)return SampleUnitOffset(MapMilitaryOverlay.CombatPresentationTime-Cues[a].bornAt,Mathf.Clamp(Mathf.Sqrt(Mathf.Max(0f,zoom)),1f,1.4f));
            return Vector2.zero;
        }
        internal static Vector2 SampleUnitOffset(float age,float scale=1f)
        {
            // Fades in over the first 0.12 s, shakes up to 2 units sideways and 0.48 vertically,
            // then fades out between 1.35 and 1.6 s, so motion ends well before a 3.6 or 4.6 s cue
            // stops counting as active.
            if(age<=0f||age>=MotionSeconds)return Vector2.zero;
            float appear=Mathf.SmoothStep(0f,1f,Mathf.Clamp01(age/.12f));
            float settle=1f-Mathf.SmoothStep(0f,1f,Mathf.Clamp01((age-GatheringSeconds)/.25f));
            return new Vector2(Mathf.Sin(age*Mathf.PI*12.4f)*2f,Mathf.Sin(age*Mathf.PI*8.6f)*.48f)*appear*settle*Mathf.Clamp(scale,1f,1.4f);
        }
    }
}
