namespace GunPowdered.Ui;

/// <summary>The off-screen scene the item preview renders; ViewerScene.Make builds one.</summary>
internal interface IModelScene
{
}
