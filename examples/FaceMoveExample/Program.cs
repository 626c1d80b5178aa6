// Plays the engine's part for FaceMove: builds its scene, calls Start, then Update about 30 times
// a second. A typed `pause` or `resume` calls OnApplicationPause; end of input calls OnDestroy
// and quits.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

public static class FaceMoveExample {

    static T[] Table<T>(string name)
    {
        return (T[])typeof(FaceMove).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }

    static readonly string[] faceObjs = Table<string>("faceObjs");
    static readonly string[] blendObjs = Table<string>("blendObjs");
    static readonly int[][] shapeTables = { Table<int>("leftEyes"), Table<int>("rightEyes"), Table<int>("mouthBlends") };

    /// <summary>
    /// The four models that FaceMove's tables name, each tagged with its name, with its face path
    /// and blend-shape renderer; then an object holding FaceMove.
    /// </summary>
    public static (GameObject host, GameObject[] models) BuildScene()
    {
        var names = Table<string>("objectNames");
        var models = new GameObject[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            models[i] = new GameObject(names[i]) { tag = names[i] };
            var parent = models[i].transform;
            foreach (var name in faceObjs[i].Split('/'))
            {
                var child = new GameObject(name);
                child.transform.SetParent(parent);
                parent = child.transform;
            }
            if (blendObjs[i] != "")
            {
                var mesh = new GameObject(blendObjs[i]);
                mesh.transform.SetParent(models[i].transform);
                mesh.AddComponent<SkinnedMeshRenderer>();
            }
        }
        var host = new GameObject("FaceMove");
        host.AddComponent<FaceMove>();
        return (host, models);
    }

    public static Transform Face(GameObject[] models, int i)
    {
        return models[i].transform.Find(faceObjs[i]);
    }

    public static SkinnedMeshRenderer Blender(GameObject[] models, int i)
    {
        return blendObjs[i] == "" ? null : models[i].transform.Find(blendObjs[i]).gameObject.GetComponentInChildren<SkinnedMeshRenderer>();
    }

    /// <summary>
    /// The shown model's name, head rotation and the weights FaceMove sets on it; null when none
    /// is shown.
    /// </summary>
    static string Describe(GameObject[] models)
    {
        int i = Array.FindIndex(models, model => model.activeSelf);
        if (i == -1) return null;
        var text = models[i].name + " rotation " + Face(models, i).rotation.value;
        var blender = Blender(models, i);
        foreach (var shape in shapeTables.Select(table => table[i]).Where(shape => blender != null && shape != -1).Distinct())
        {
            text += " weight[" + shape + "]=" + blender.GetBlendShapeWeight(shape);
        }
        return text;
    }

    public static void Main()
    {
        var (host, models) = BuildScene();
        host.SendMessage("Start");
        var line = Task.Run(Console.ReadLine);
        string shown = null;
        while (true)
        {
            if (line.IsCompleted)
            {
                if (line.Result == null)
                {
                    host.SendMessage("OnDestroy");
                    return;
                }
                if (line.Result == "pause" || line.Result == "resume")
                {
                    host.SendMessage("OnApplicationPause", line.Result == "pause");
                }
                line = Task.Run(Console.ReadLine);
            }
            host.SendMessage("Update");
            var state = Describe(models);
            if (state != shown) Console.WriteLine(shown = state);
            Thread.Sleep(33);
        }
    }
}
