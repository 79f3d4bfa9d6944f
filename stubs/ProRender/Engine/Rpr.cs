// Stand-in for the ProRender engine's AOV list (LANLETRA.ProRender.Engine.Core.Rpr).
namespace LANLETRA.ProRender.Engine.Core.Rpr
{
    public enum Aov
    {
        Color,
        Alpha,
        Depth,
        ObjectID,
        ObjectGroupId,
        CameraNormal,
        Uv,
        Lpe0,
        Lpe1,
        Lpe2,
        Emission,
        ShadowCatcher,
        AmbientOcclusion,
        DiffuseAlbedo
    }
}
