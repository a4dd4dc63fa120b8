using System.Collections.Generic;
using UnityEngine;

namespace Talretro.VineWrap;

/// <summary>
/// Everything one probe of the reference vine found.
/// </summary>
internal class ProbeResult
{
    public Vector3 CellPos;
    public Vector3 Face;
    public Vector3 Neighbour;
    public Vector3 SearchStart;
    public Vector3 SideHit;
    public Vector3 SideNormal;
    public bool Found;
    public string Verdict;
    public string Piece;
    public string FacePiece;
    public Vector3 Size;
    /// <summary>
    /// The scale defaults to one, so a result whose scale was never set keeps the vine's size.
    /// </summary>
    public Vector3 Scale = Vector3.one;
    /// <summary>
    /// Drape sets this to the largest axis of Scale.
    /// </summary>
    public float UniformScale = 1f;
    public float WidthScale = 1f;
    public WrapDir Dir;
    public bool Allowed;
    /// <summary>
    /// Until is a Time.time value: the moment the shown result expires.
    /// </summary>
    public float Until;
    public Vector3 Pos;
    public Quaternion Rot;
    public bool HavePose;
    public bool Quiet;
    public bool Wrapped;
    public float Angle;
    public float Run;
    public int Kx, Ky, Kz;
    // The grid cell probed for and the grid cell it was standing on.
    public int Gx, Gy, Gz;
    public int Rx, Ry, Rz;
    public SeamMethod Method;
    public Vector3 StepUnit;
    public int Hits;
    public int Total;
    public float AgeDays;
    public float Relax;
    public string AgeNote
    {
        // The note is empty unless Relax is above 0.001. For example, a Relax of 0.25 shows
        // "relaxed 25 %".
        get { return Relax > 0.001f ? " [age " + AgeDays.ToString("0.0") + " d, relaxed " + (Relax * 100f).ToString("0") + " %]" : ""; }
    }
    public float MaxMid;
    public float MinSurface;
    public float MinRun;
    public float Slide;
    public readonly List<Vector3> SampleFrom = new List<Vector3>();
    public readonly List<Vector3> SampleTo = new List<Vector3>();
    public readonly List<bool> SampleOk = new List<bool>();
    public float[] Rnd;

    // The part under the face, carried out so a caller does not have to find
    // it a second time.
    public Piece SidePiece;

    public float Crowding;
    public bool Drape;
}
