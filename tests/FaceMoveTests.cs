/*
 * Drives one shared FaceMove through UDP packets on loopback port 55555 and checks head rotation,
 * model visibility and blend-shape weights after calling Update. A separate run of the example
 * program checks its printed state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

/// <summary>
/// The port binds once per process, so every test shares one FaceMove, started as the example
/// starts it. Its first packets name ids out of range, then model 0. Before it binds the port,
/// the start command's program runs once on its own.
/// </summary>
public class FaceMoveTests {

    static readonly UdpClient sender = new UdpClient();
    static readonly Quaternion rest = Quaternion.Euler(new Vector3(0, 90, 0));
    /// <summary>
    /// Static initializers run in textual order, so the example process has run and exited before
    /// Start below binds the port in this process.
    /// </summary>
    static readonly string started = RunExample("3 0 0 0 0.1 0.1 0.7", "3 0 0 0 0.5 0.1 0.7");
    static readonly (GameObject host, GameObject[] models) scene = Start();
    static GameObject[] models => scene.models;

    static (GameObject, GameObject[]) Start()
    {
        var scene = FaceMoveExample.BuildScene();
        // SendUntilTurned expects each turn as rest times the packet's Euler, so model 0's face
        // must hold rest before Start.
        FaceMoveExample.Face(scene.models, 0).rotation = rest;
        scene.host.SendMessage("Start");
        Send("-1 0 0 0 0.5 0.5 0");
        Send("4 0 0 0 0.5 0.5 0");
        Send("0 0 0 0 0.5 0.5 0");
        return scene;
    }

    /// <summary>
    /// Sends the packets once the program has bound the port, then ends its input; returns what it
    /// printed once it quit.
    /// </summary>
    static string RunExample(params string[] packets)
    {
        var start = new ProcessStartInfo("dotnet", typeof(FaceMoveExample).Assembly.Location) { RedirectStandardInput = true, RedirectStandardOutput = true };
        var example = Process.Start(start);
        // Blocks on the program's first output line before sending any packet.
        example.StandardOutput.ReadLine();
        foreach (var packet in packets)
        {
            Send(packet);
        }
        // Leaves time for the example's 33 ms loop to handle the packets; closing input then makes
        // its ReadLine return null, so it calls OnDestroy and quits.
        Thread.Sleep(500);
        example.StandardInput.Close();
        // After a five-second timeout this returns "", so the Matches assertion fails.
        return example.WaitForExit(5000) ? example.StandardOutput.ReadToEnd() : "";
    }

    static void Send(string packet)
    {
        var data = Encoding.UTF8.GetBytes(packet);
        sender.Send(data, data.Length, "127.0.0.1", 55555);
    }

    /// <summary>
    /// Calls Update as the engine would until the effect shows, for at most two seconds.
    /// </summary>
    static void Until(Func<bool> shown)
    {
        var end = DateTime.Now.AddSeconds(2);
        while (true)
        {
            scene.host.SendMessage("Update");
            if (shown()) return;
            // Throws once the deadline passes, which fails the calling test.
            Assert.True(DateTime.Now < end, "the packet's effect did not show");
            Thread.Sleep(5);
        }
    }

    static void SendUntilTurned(int id, float x, float y, float z)
    {
        var face = FaceMoveExample.Face(models, 0);
        // The packet's second and third numbers swap places here: for 10 20 30 the expected
        // rotation is rest * Euler(10, 30, 20), compared exactly through the struct's Equals.
        var turned = rest * Quaternion.Euler(new Vector3(x, z, y));
        Send(id + " " + x + " " + y + " " + z + " 0.5 0.5 0");
        Until(() => face.rotation.Equals(turned));
    }

    static void SendUntilWeighted(string eyesAndMouth, float eye, float mouth)
    {
        var blender = FaceMoveExample.Blender(models, 0);
        Send("0 0 0 0 " + eyesAndMouth);
        // Blend shape 1 must match exactly, while shape 0 only has to come within 0.001.
        Until(() => blender.GetBlendShapeWeight(1) == eye && Math.Abs(blender.GetBlendShapeWeight(0) - mouth) < 0.001);
    }

    [Fact]
    public void ShowsTheFirstValidIdOnly()
    {
        Until(() => models[0].activeSelf);
        Assert.All(models.Skip(1), model => Assert.False(model.activeSelf));

        // An id of 2 sent while model 0 is shown leaves model 0 active and model 2 hidden.
        SendUntilTurned(2, 40, 0, 0);
        Assert.True(models[0].activeSelf);
        Assert.False(models[2].activeSelf);
    }

    [Fact]
    public void StartCommandShowsTheModelWithEachEyeOnItsOwnShape()
    {
        Assert.Matches(@"\nvj_performer rotation .* weight\[2\]=66 weight\[6\]=100 weight\[5\]=100\n", started);
    }

    [Fact]
    public void LogsAMalformedPacketAndGoesOn()
    {
        var log = new StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        try
        {
            // With too few fields, Debug.Log's message reaches the swapped Console.Out; the
            // following packet shows that handling goes on.
            Send("0 1 2");
            SendUntilTurned(0, 1, 2, 3);
            Assert.Contains("IndexOutOfRangeException", log.ToString());
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    [Fact]
    public void TurnsTheHeadFromItsRestRotation()
    {
        SendUntilTurned(0, 10, 20, 30);
    }

    [Fact]
    public void BlinksAndOpensTheMouth()
    {
        SendUntilWeighted("0.1 0.1 0.3", 100, 60);
    }

    [Fact]
    public void BlinkFadesEyesShareTheirAverageAndMouthCaps()
    {
        SendUntilWeighted("0.1 0.1 0.1", 100, 20);
        SendUntilWeighted("0.5 0.5 0.1", 66, 20);
        // The same packet lowers the eye weight 34 each time: 100, 66, 32, 0. Mouth 0.1 gives 20,
        // and 0.9 stops at 100.
        SendUntilWeighted("0.5 0.5 0.1", 32, 20);
        SendUntilWeighted("0.5 0.5 0.1", 0, 20);
        SendUntilWeighted("0.1 0.5 0.9", 50, 100);
    }

    [Fact]
    public void ReceivesAgainAfterPauseAndResume()
    {
        scene.host.SendMessage("OnApplicationPause", true);
        scene.host.SendMessage("OnApplicationPause", false);
        SendUntilTurned(0, 5, 6, 7);
    }

    [Fact]
    public void FreesThePortWhenDestroyed()
    {
        scene.host.SendMessage("OnDestroy");
        // Binding 55555 succeeds only if OnDestroy released it; the pause call after that must not
        // throw.
        new UdpClient(55555).Close();
        scene.host.SendMessage("OnApplicationPause", false);
    }
}
