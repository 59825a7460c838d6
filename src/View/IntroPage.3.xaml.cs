namespace GarreZo.View;

public partial class IntroPage : ContentPage
{
    private sealed partial class IntroState
    {
        /// <summary>
        /// Takes no arguments and runs no setup of its own.
        /// </summary>
        public IntroState()
        {
        }
    }
}
