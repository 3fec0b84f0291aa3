// Stand-in for DOTween (DG.Tweening): tweens and sequences advanced by a hidden component's Update each frame.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public enum Ease { InQuad, InCubic, InQuart, OutCirc }

    public enum LogBehaviour { ErrorsOnly }

    public interface IDOTweenInit
    {
        IDOTweenInit SetCapacity(int tweenersCapacity, int sequencesCapacity);
    }

    public abstract class Tween
    {
        internal float duration;
        internal float elapsed;
        internal Ease? ease;
        internal bool killed;

        internal float Eased(float t)
        {
            switch (ease)
            {
                case Ease.InQuad: return t * t;
                case Ease.InCubic: return t * t * t;
                case Ease.InQuart: return t * t * t * t;
                case Ease.OutCirc: return (float)Math.Sqrt(1f - (t - 1f) * (t - 1f));
                // With no ease set, progress here is linear, while DOTween's default ease is
                // OutQuad.
                default: return t;
            }
        }

        // Sets the state at the given time (0..duration); callbacks passed on the way fire once.
        internal abstract void Goto(float time, bool withCallbacks);

        internal void Advance(float dt)
        {
            elapsed += dt;
            Goto(Math.Min(elapsed, duration), true);
            if (!killed && elapsed >= duration) killed = true;
        }

        internal void ToEnd(bool withCallbacks)
        {
            if (killed) return;
            elapsed = duration;
            Goto(duration, withCallbacks);
            killed = true;
        }
    }

    public abstract class Tweener : Tween
    {
    }

    internal sealed class Vector3Tweener : Tweener
    {
        readonly Func<Vector3> getter;
        readonly Action<Vector3> setter;
        readonly Func<Vector3, Vector3> endFrom;
        bool started;
        Vector3 from, to;

        internal Vector3Tweener(Func<Vector3> getter, Action<Vector3> setter, Func<Vector3, Vector3> endFrom, float duration)
        {
            this.getter = getter;
            this.setter = setter;
            this.endFrom = endFrom;
            this.duration = duration;
            DOTween.Add(this);
        }

        internal override void Goto(float time, bool withCallbacks)
        {
            if (!started)
            {
                started = true;
                from = getter();
                to = endFrom(from);
            }
            float p = duration <= 0f ? 1f : Eased(Math.Min(1f, time / duration));
            setter(new Vector3(from.x + (to.x - from.x) * p, from.y + (to.y - from.y) * p, from.z + (to.z - from.z) * p));
        }
    }

    public sealed class Sequence : Tween
    {
        sealed class Entry
        {
            public float at;
            public Tween tween;
            public TweenCallback callback;
            public bool done;
        }

        readonly List<Entry> entries = new List<Entry>();

        internal Sequence()
        {
            DOTween.Add(this);
        }

        internal void Add(float at, Tween tween, TweenCallback callback)
        {
            if (tween != null)
            {
                DOTween.Remove(tween);
            }
            int i = entries.Count;
            while (i > 0 && entries[i - 1].at > at) i--;
            entries.Insert(i, new Entry { at = at, tween = tween, callback = callback });
            duration = Math.Max(duration, at + (tween != null ? tween.duration : 0f));
        }

        internal void Extend(float interval)
        {
            duration += interval;
        }

        internal override void Goto(float time, bool withCallbacks)
        {
            foreach (Entry e in entries.ToArray())
            {
                if (killed) return;
                if (e.at > time) break;
                if (e.done) continue;
                if (e.tween != null)
                {
                    e.tween.Goto(Math.Min(time - e.at, e.tween.duration), withCallbacks);
                    e.done = time - e.at >= e.tween.duration;
                }
                else
                {
                    e.done = true;
                    if (withCallbacks) e.callback();
                }
            }
        }
    }

    public class DOTween : IDOTweenInit
    {
        static readonly List<Tween> live = new List<Tween>();
        static DOTweenRunner runner;

        public static IDOTweenInit Init(bool? recycleAllByDefault = null, bool? useSafeMode = null, LogBehaviour? logBehaviour = null)
        {
            // The recycling, safe-mode and log arguments are ignored in this stub, whereas DOTween
            // applies them as its global settings.
            EnsureRunner();
            return new DOTween();
        }

        public IDOTweenInit SetCapacity(int tweenersCapacity, int sequencesCapacity)
        {
            live.Capacity = Math.Max(live.Capacity, tweenersCapacity + sequencesCapacity);
            return this;
        }

        public static Sequence Sequence()
        {
            return new Sequence();
        }

        static void EnsureRunner()
        {
            if (runner == null)
            {
                live.Clear();
                // The runner object is not kept across scene loads here, unlike DOTween's own
                // component, which is marked DontDestroyOnLoad; once a scene change destroys it,
                // the next Add or Init clears every tween still listed.
                GameObject go = new GameObject("[DOTween]");
                runner = go.AddComponent<DOTweenRunner>();
            }
        }

        internal static void Add(Tween t)
        {
            EnsureRunner();
            live.Add(t);
        }

        internal static void Remove(Tween t)
        {
            live.Remove(t);
        }

        internal static void Step(float dt)
        {
            foreach (Tween t in live.ToArray())
            {
                if (!t.killed) t.Advance(dt);
                if (t.killed) live.Remove(t);
            }
        }
    }

    internal class DOTweenRunner : MonoBehaviour
    {
        void Update()
        {
            DOTween.Step(Time.deltaTime);
        }
    }

    public static class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false)
        {
            if (t == null || t.killed) return;
            if (complete) t.ToEnd(true);
            t.killed = true;
            DOTween.Remove(t);
        }

        public static void Complete(this Tween t, bool withCallbacks)
        {
            if (t == null || t.killed) return;
            t.ToEnd(withCallbacks);
            DOTween.Remove(t);
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            t.ease = ease;
            return t;
        }

        public static Sequence Append(this Sequence s, Tween t)
        {
            s.Add(s.duration, t, null);
            return s;
        }

        public static Sequence Insert(this Sequence s, float atPosition, Tween t)
        {
            s.Add(atPosition, t, null);
            return s;
        }

        public static Sequence AppendCallback(this Sequence s, TweenCallback callback)
        {
            s.Add(s.duration, null, callback);
            return s;
        }

        public static Sequence AppendInterval(this Sequence s, float interval)
        {
            s.Extend(interval);
            return s;
        }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            return new Vector3Tweener(() => target.localScale, v => target.localScale = v, s => endValue, duration);
        }

        public static Tweener DOScale(this Transform target, float endValue, float duration)
        {
            return target.DOScale(new Vector3(endValue, endValue, endValue), duration);
        }

        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
        {
            return new Vector3Tweener(() => target.position, v => target.position = snapping ? new Vector3((float)Math.Round(v.x), (float)Math.Round(v.y), (float)Math.Round(v.z)) : v, s => endValue, duration);
        }

        public static Tweener DOLocalMoveY(this Transform target, float endValue, float duration, bool snapping = false)
        {
            return new Vector3Tweener(() => target.localPosition, v => target.localPosition = new Vector3(v.x, snapping ? (float)Math.Round(v.y) : v.y, v.z), s => new Vector3(s.x, endValue, s.z), duration);
        }
    }
}
