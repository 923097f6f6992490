/*
 * Builds the Hel arena part list once and caches it. A Base64, GZip-compressed text blueprint is
 * read as semicolon-separated rows, fish and pile spawner rows are dropped, and the remaining
 * transforms are validated and shifted by the source center in X and Z. Fixed marble floors,
 * pillars, stairs and a sixteen-layer spiral stair are then appended. Each stage checks its counts
 * against the class constants and throws InvalidDataException on a mismatch, before anything is
 * cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection.Emit;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;

namespace ValhallaRealms
{
public static partial class RealmHelArenaGeometry
{
    private static List<Part> Read()
    {
        // The cached list is assigned only after every check below passes, so a failed read is
        // tried again on the next call.
        if (parts != null) {return parts;}
        List<Part> list = new List<Part>();
        int original = 0, fish = 0, piles = 0;
        using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(Source)))
        using (GZipStream gz = new GZipStream(ms, CompressionMode.Decompress))
        using (StreamReader reader = new StreamReader(gz))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Trim().Length == 0){continue;}
                // Counts every non-blank row, skipped ones included, so retained parts keep their
                // blueprint row number as Index.
                original++;
                string[] f = line.Split(';');
                if (f.Length != 11) {throw new InvalidDataException("Malformed Hel blueprint row " + original);}
                float[] n = new float[10];
                // All ten numbers are parsed before the type is checked, so a fish or pile row
                // with a bad number still fails the read.
                for (int i = 0; i < n.Length; i++) {n[i] = Number(f[i + 1]);}
                if (f[0].StartsWith("Fish", StringComparison.OrdinalIgnoreCase)) {fish++;continue;}
                if (string.Equals(f[0], "BonePileSpawner", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(f[0], "Spawner_DraugrPile", StringComparison.OrdinalIgnoreCase)) {piles++;continue;}
                // Squared length of the rotation quaternion, which must lie within 0.001 of 1; no
                // scale axis may be zero.
                float q = n[3] * n[3] + n[4] * n[4] + n[5] * n[5] + n[6] * n[6];
                if (Mathf.Abs(q - 1f) > 0.001f || n[7] == 0f || n[8] == 0f || n[9] == 0f)
                {throw new InvalidDataException("Invalid Hel transform " + original);}
                list.Add(new Part{Index=original,Id=f[0],Position=new Vector3(n[0]-SourceCenterX,n[1],n[2]-SourceCenterZ),
                    Rotation=new Quaternion(n[3],n[4],n[5],n[6]),Scale=new Vector3(n[7],n[8],n[9])});
            }
        }
        // Besides the totals, exactly 5 fish rows and 11 pile rows must have been skipped.
        if (original != SourcePartCount || list.Count != OriginalRetainedPartCount || fish != 5 || piles != 11)
        {throw new InvalidDataException("Hel blueprint count mismatch");}
        // Added parts are numbered after the last blueprint row, starting at SourcePartCount + 1.
        int extra = SourcePartCount;
        list.Add(new Part{Index=++extra,Id="blackmarble_floor",Position=new Vector3(100f,5f,0f),Rotation=Quaternion.identity,Scale=new Vector3(50f,2f,50f)});
        foreach (float x in new[]{60f,100f,140f}) foreach (float z in new[]{-40f,0f,40f})
        {list.Add(new Part{Index=++extra,Id="blackmarble_2x2x2",Position=new Vector3(x,-15f,z),Rotation=Quaternion.identity,Scale=new Vector3(3f,10f,3f)});}
        for (int i = 0; i < 6; i++)
        {list.Add(new Part{Index=++extra,Id="blackmarble_stair",Position=new Vector3(100f,i*0.8f,-60+i*2),Rotation=Quaternion.identity,Scale=new Vector3(2f,1f,1f)});}
        list.Add(new Part{Index=++extra,Id="blackmarble_floor",Position=new Vector3(100f,128f,0f),Rotation=Quaternion.identity,Scale=new Vector3(50f,2f,50f)});
        foreach (float x in new[]{60f,100f,140f}) foreach (float z in new[]{-40f,0f,40f})
        {list.Add(new Part{Index=++extra,Id="blackmarble_2x2x2",Position=new Vector3(x,64f,z),Rotation=Quaternion.identity,Scale=new Vector3(3f,64f,3f)});}
        // Sixteen layers of ten stairs turn 90 degrees per layer, with each step 0.8 higher. Layer
        // 0 steps rise from y 0 to 7.2 along z -40 to -22 at x 25 and end on a landing at (25, 8,
        // -20). Layer 15 ends on a landing at y 128, the height of the upper floor.
        for (int layer = 0; layer < 16; layer++)
        {
            int direction = layer % 4;
            for (int step = 0; step < 10; step++)
            {
                float distance = direction == 0 ? 25 : direction == 1 ? 25 + step * 2 : direction == 2 ? 45 : 45 - step * 2;
                float lateral = direction == 0 ? -40 + step * 2 : direction == 1 ? -20 : direction == 2 ? -20 - step * 2 : -40;
                list.Add(new Part{Index=++extra,Id="blackmarble_stair",Position=new Vector3(distance,(layer*10+step)*0.8f,lateral),
                    Rotation=Quaternion.Euler(0,direction*90,0),Scale=new Vector3(2f,1f,1f)});
            }
            float x = direction == 1 || direction == 2 ? 45 : 25;
            float z = direction == 0 || direction == 1 ? -20 : -40;
            {list.Add(new Part{Index=++extra,Id="blackmarble_floor",Position=new Vector3(x,(layer+1)*8,z),Rotation=Quaternion.identity,Scale=new Vector3(2f,1f,2f)});}
        }
        // Sits at the same height of 128 as the upper floor, near the last spiral landing at (25,
        // 128, -40).
        list.Add(new Part{Index=++extra,Id="blackmarble_floor",Position=new Vector3(37.5f,128f,-40f),Rotation=Quaternion.identity,Scale=new Vector3(13f,2f,3f)});
        list.Add(new Part{Index=++extra,Id="blackmarble_floor",Position=new Vector3(-100f,5f,0f),Rotation=Quaternion.identity,Scale=new Vector3(50f,2f,50f)});
        foreach (float x in new[]{-145f,-55f}) foreach (float z in new[]{-45f,45f})
        {list.Add(new Part{Index=++extra,Id="blackmarble_2x2x2",Position=new Vector3(x,-15f,z),Rotation=Quaternion.identity,Scale=new Vector3(3f,10f,3f)});}
        for (int i = 0; i < 6; i++)
        {list.Add(new Part{Index=++extra,Id="blackmarble_stair",Position=new Vector3(-100f,i*0.8f,-60+i*2),Rotation=Quaternion.identity,Scale=new Vector3(2f,1f,1f)});}
        // Passes only if ExpectedPartCount equals the retained blueprint parts plus the 214 added
        // here: 16 on the first court, 10 upper, 176 spiral, 1 bridge and 11 on the second court.
        if (list.Count != ExpectedPartCount) {throw new InvalidDataException("Hel supplemental court count mismatch");}
        parts = list;
        return list;
    }
}
}
