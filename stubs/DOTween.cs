// Stand-in for DOTween (namespace DG.Tweening): the one tween the game uses, run on the engine's frames.
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public class Tweener : CustomYieldInstruction
    {
        internal bool complete;

        public override bool keepWaiting
        {
            get { return !complete; }
        }

        public CustomYieldInstruction WaitForCompletion()
        {
            return this;
        }
    }

    public static class ShortcutExtensions
    {
        /// <summary>
        /// Fades the image's alpha to endValue over duration seconds.
        /// </summary>
        public static Tweener DOFade(this Image target, float endValue, float duration)
        {
            var tween = new Tweener();
            var from = target.color.a;
            var start = Time.realtimeSinceStartup;
            Engine.EachFrame(() =>
            {
                var t = duration > 0 ? System.Math.Min(1f, (Time.realtimeSinceStartup - start) / duration) : 1f;
                var color = target.color;
                color.a = from + (endValue - from) * t;
                target.color = color;
                tween.complete = t >= 1f;
                return !tween.complete;
            });
            return tween;
        }
    }
}
