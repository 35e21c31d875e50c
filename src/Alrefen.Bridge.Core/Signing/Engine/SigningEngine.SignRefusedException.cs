namespace Alrefen.Bridge.Core.Signing.Engine;

public sealed partial class SigningEngine
{
    private sealed partial class SignRefusedException
    {
        /// <summary>
        /// Carries a refusal out of nested helpers. The public entry points turn it back into a
        /// result.
        /// </summary>
        public SignRefusedException(SigningRefusal refusal) : base(refusal.Message) => Refusal = refusal;
    }
}
