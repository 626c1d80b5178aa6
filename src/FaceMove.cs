/*
 * Receives face-tracking values over UDP on a background task and applies them to one of several
 * scene characters every frame. The receive loop parses each packet into static fields (head
 * rotation, eye and mouth weights, and the chosen character), and Update reads those fields on the
 * main thread to rotate a head bone and set blend shape weights. The first packet with an in-range
 * id picks the character. Pausing or destroying closes the socket, and resuming reopens it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

public class FaceMove : MonoBehaviour {

    [SerializeField] private const int LOCAL_PORT = 55555;

    /// <summary>
    /// Sizes every per-character array, and all the static arrays below are indexed by the same
    /// character id, so each must hold this many entries in matching order.
    /// </summary>
    static int numOfObjects = 4;

    static string[] objectNames = { "リコルー", "折岸みつ", "Mazaikun", "vj_performer" };

    /// <summary>
    /// Paths for Transform.Find, relative to each character's root, that lead to the bone being
    /// rotated.
    /// </summary>
    static string[] faceObjs = { "アーマチュア/腰/お腹/胸/首/頭", "折岸みつ/折岸みつ_arm/全ての親/センター/グループ/腰/上半身 1/上半身2 1/首 1/頭 1", "mixamorig:Hips/mixamorig:Spine/mixamorig:Spine1/mixamorig:Spine2/mixamorig:Neck/mixamorig:Head", "performer_skeleton_grp/Hips/Spine/Spine1/Spine2/Neck/Head" };

    /// <summary>
    /// An empty entry means the character has no blend shape renderer, so Update skips its eyes and
    /// mouth.
    /// </summary>
    static string[] blendObjs = { "本体", "頭.001", "", "head_mesh" };
    /// <summary>
    /// Blend shape indices, where -1 means none; when the left and right eye indices are equal, one
    /// shape serves both eyes.
    /// </summary>
    static int[] mouthBlends = { 0, 0, -1, 5 };
    static int[] leftEyes = { 1, 22, -1, 2 };
    static int[] rightEyes = { 1, 24, -1, 6 };

    GameObject[] objects = new GameObject[numOfObjects];
    GameObject[] faces = new GameObject[numOfObjects];
    SkinnedMeshRenderer[] blenders = new SkinnedMeshRenderer[numOfObjects];
    /// <summary>
    /// Stays -1 until a packet picks a character, and Update does nothing until then.
    /// </summary>
    static int characterId = -1;
    private UdpClient udp;
    private bool isReceiving;
    Task receiveTask;

    static bool isFirst;

    /// <summary>
    /// These fields are written by the receive thread and read by Update without any lock.
    /// </summary>
    static Quaternion faceBase;
    static Vector3 faceRot;
    static float leftEye;
    static float rightEye;
    private const float THRESHOLD = 0.2f;
    static float mouthOpen;

    private void openServer()
    {

        // A pause closes the UdpClient, so resuming binds the port again.
        if (isReceiving) return;

        faceRot = Vector3.zero;

        // Set before the task starts because the loop runs only while this is true.
        isReceiving = true;
        if (udp == null)
        {
            udp = new UdpClient(LOCAL_PORT);
        }
        receiveTask = dataReceiveTask();
    }

    private void closeServer()
    {

        // Closing the socket ends a receive that waits for a packet, so the loop stops at once.
        if (!isReceiving) return;

        isReceiving = false;
        udp?.Close();

        if (receiveTask != null && !receiveTask.IsCompleted)
        {
            // Waits for the loop to leave Receive, so udp is cleared only after the background
            // thread stops using it.
            receiveTask.Wait();
        }
        udp = null;
    }

    private async Task dataReceiveTask()
    {
        await Task.Run(() =>
        {
            while (isReceiving)
            {
                try
                {
                    IPEndPoint remote = null;
                    // Blocks this thread-pool thread until a datagram arrives.
                    var data = udp.Receive(ref remote);
                    var text = Encoding.UTF8.GetString(data);

                    // Expected text is an integer id and six floats separated by single spaces,
                    // such as "1 10 20 5 0.1 0.5 0.3"; a short or malformed packet throws in
                    // Parse, the catch logs it, and the previous values stay.
                    var val = text.Split(' ');
                    var id = int.Parse(val[0]);
                    var nums = new float[6];

                    for(int i=0; i< nums.Length; i++)
                    {
                        nums[i] = float.Parse(val[i + 1]);
                    }

                    if(isFirst && id >= 0 && id < numOfObjects)
                    {
                        Debug.Log(string.Join(", ", val));
                        Debug.Log(id);
                        isFirst = false;
                        characterId = id;
                    }

                    // The second and third values are swapped into y and z, and Quaternion.Euler
                    // reads them as degrees.
                    faceRot = new Vector3(nums[0], nums[2], nums[1]);

                    // A value under 0.2 sets the weight to 100, otherwise it drops by 34 per
                    // packet (100, 66, 32, 0), so a blink fades out over three packets.
                    if(nums[3] < THRESHOLD)
                    {
                        leftEye = 100;
                    }
                    else
                    {
                        leftEye = Math.Max(0, leftEye-34);
                    }

                    if (nums[4] < THRESHOLD)
                    {
                        rightEye = 100;
                    }
                    else
                    {
                        rightEye = Math.Max(0, rightEye-34);
                    }

                    // Scaled by 200 and capped at 100, so 0.3 gives 60 and 0.6 gives 100.
                    mouthOpen = Math.Min(100, nums[5]*200);

                }
                catch (Exception e)
                {
                    Debug.Log(e);
                }
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// isFirst is set only at the end, so packets that arrive during the lookups below can't pick a
    /// character.
    /// </summary>
    private void Start()
    {
        openServer();

        for(int i=0; i<numOfObjects; i++)
        {
            objects[i] = GameObject.FindGameObjectWithTag(objectNames[i]);
            Debug.Log(faceObjs[i]);
            // A missing tag or path makes these lookups throw, so every entry must exist in the
            // scene.
            faces[i] = objects[i].transform.Find(faceObjs[i]).gameObject;

            if(blendObjs[i] != "")
            {
                blenders[i] = objects[i].transform.Find(blendObjs[i]).gameObject.GetComponentInChildren<SkinnedMeshRenderer>();
            }

            // Every character stays hidden until a packet picks it.
            objects[i].SetActive(false);
        }

        isFirst = true;
    }

    private void Update()
    {
        if (characterId != -1)
        {
            if(!objects[characterId].activeSelf)
            {
                objects[characterId].SetActive(true);
                // The base rotation is captured when the character is first shown, so the received
                // angles act as offsets from its rest pose.
                faceBase = faces[characterId].transform.rotation;
            }

            faces[characterId].transform.rotation = faceBase * Quaternion.Euler(faceRot);

            if (blendObjs[characterId] != "")
            {
                if(leftEyes[characterId] == rightEyes[characterId] && leftEyes[characterId] != -1)
                {
                    // Both eyes share one shape here, so it gets their average.
                    float eye = (leftEye + rightEye) / 2;
                    blenders[characterId].SetBlendShapeWeight(leftEyes[characterId], eye);
                }
                else
                {
                    if(leftEyes[characterId] != -1)
                    {
                        blenders[characterId].SetBlendShapeWeight(leftEyes[characterId], leftEye);
                        Debug.Log("leftEye:" + leftEye);
                    }

                    if(rightEyes[characterId] != -1)
                    {
                        blenders[characterId].SetBlendShapeWeight(rightEyes[characterId], rightEye);
                        Debug.Log("rightEye:" + rightEye);
                    }
                }
            }

            if (blendObjs[characterId] != "" && mouthBlends[characterId] != -1)
            {
                blenders[characterId].SetBlendShapeWeight(mouthBlends[characterId], mouthOpen);
            }
            
        }

    }

    private void OnApplicationPause(bool pause)
    {
        if (pause)
        {
            closeServer();
        }
        else
        {
            openServer();
        }
    }

    private void OnDestroy()
    {
        closeServer();
    }
}
