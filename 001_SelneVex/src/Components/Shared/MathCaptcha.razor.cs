/*
 * Renders a small arithmetic challenge as a MudBlazor numeric text field and keeps the expected
 * result in component state. On initialization it reads a configuration flag; when that flag is
 * set, nothing renders and Validate accepts any input. Refresh picks two operands and an operator,
 * clears the typed answer and triggers a rerender. Token seals the expected value together with an
 * expiry.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Configuration;
using MudBlazor;

namespace SelneVex.Components.Shared
{
    /// <summary>
    /// Simple math CAPTCHA component.
    /// </summary>
    public class MathCaptcha : ComponentBase
    {
        [Inject] private IConfiguration Config { get; set; } = null!;
        [Inject] private SelneVex.Services.EncryptionService Encryption { get; set; } = null!;

        private string _question = "";
        private int _expected;
        private string _answer = "";
        private bool _disabled;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!_disabled)
            {
                builder.OpenComponent<MudTextField<string>>(0);
                builder.AddAttribute(1, "Label", _question);
                builder.AddAttribute(2, "Variant", Variant.Outlined);
                builder.AddAttribute(3, "Class", "mb-4");
                builder.AddAttribute(4, "Placeholder", "Enter your answer");
                builder.AddAttribute(5, "InputType", InputType.Number);
                builder.AddAttribute(6, "Value", _answer);
                // Writing back into _answer is what lets Answer and Validate see what the user
                // typed.
                builder.AddAttribute(7, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _answer = value));
                builder.CloseComponent();
            }
        }

        protected override void OnInitialized()
        {
            _disabled = Config.GetValue<bool>("Testing:DisableCaptcha");
            if (!_disabled) Refresh();
        }

        public void Refresh()
        {
            if (_disabled) return;
            var a = Random.Shared.Next(1, 10);
            var b = Random.Shared.Next(1, 10);
            var isMultiply = Random.Shared.Next(0, 2) == 0;

            // Both operands fall in 1 to 9. Example: a=7 and b=9 give 16 when the flag is true and
            // -2 when it is false, since b can exceed a.
            _expected = isMultiply ? a + b : a - b;
            _question = $"What is {a} {(isMultiply ? "+" : "-")} {b}?";
            _answer = "";
            StateHasChanged();
        }

        /// <summary>What the user typed, sent with <see cref="Token"/> for AuthController to check.</summary>
        public string Answer => _answer;

        /// <summary>The expected answer sealed as "answer|expiryTicks" (two minutes), as AuthController reads it.</summary>
        public string Token => Encryption.Encrypt($"{_expected}|{DateTime.UtcNow.AddMinutes(2).Ticks}");

        public bool Validate()
        {
            // Empty or non-numeric input fails TryParse, so the method returns false unless the
            // CAPTCHA is disabled.
            return _disabled || (int.TryParse(_answer, out var val) && val == _expected);
        }
    }
}
