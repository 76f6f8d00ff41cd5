/*
 * Serializable cue sheet entry holding a name, ACB and AWB file names, and an acb reference.
 */
using System;
using UnityEngine;

[Serializable]
public class CriAtomCueSheet
{
	public string name = string.Empty;
	public string acbFile = string.Empty;
	public string awbFile = string.Empty;

	public CriAtomExAcb acb;
}
