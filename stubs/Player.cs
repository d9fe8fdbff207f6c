// Engine stand-in (not the Unity engine): the player's part. It puts ArcadeApp on a GameObject
// and runs frames until Application.Quit() is called.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Player
    {
        public static void Main()
        {
            new GameObject("ArcadeApp").AddComponent<ArcadeApp>();
            var repaint = new Event { type = EventType.Repaint };
            while (!Application.quit)
            {
                Input.NextFrame();
                // Every frame is exactly 1/60 s whatever real time passes, unlike Unity, which
                // measures it.
                Time.unscaledDeltaTime = 1f / 60f;
                Time.unscaledTime += Time.unscaledDeltaTime;
                var behaviours = Behaviours();
                foreach (var b in behaviours) b.Call("Update");
                var cam = Camera.main;
                GL.Clear(cam != null ? cam.backgroundColor : Color.black);
                Event.current = repaint;
                foreach (var b in behaviours) b.Call("OnGUI");
                foreach (var b in behaviours)
                {
                    var waiting = b.endOfFrame.ToArray();
                    b.endOfFrame.Clear();
                    foreach (IEnumerator r in waiting)
                        if (r.MoveNext()) b.endOfFrame.Add(r);
                }
            }
        }

        static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in GameObject.all)
                foreach (var c in go.components)
                    if (c is MonoBehaviour b) list.Add(b);
            return list;
        }
    }
}
