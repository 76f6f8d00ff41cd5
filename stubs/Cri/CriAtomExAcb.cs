// A plain stand-in for CRI ADX2's CriAtomExAcb (a loaded cue sheet; not the real thing, no audio):
// only the type is used (CriAtomCueSheet.acb).
public class CriAtomExAcb
{
}
