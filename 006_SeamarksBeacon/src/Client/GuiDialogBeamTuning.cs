/*
 * Live-editing panel for BeamTuning knobs, toggled with Ctrl+B. Every open rebuilds the layout
 * from current values. Each knob key gets a label and a slider of 0..100 ticks that maps linearly
 * onto the knob's min..max and writes back through BeamTuning.TrySet as it moves. Buttons switch
 * the edited look between lens and no lens, reset the tuning, or print BeamTuning.Dump to chat.
 * The first two recompose the dialog so the sliders show the new values.
 */
using System;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Seamarks.Beacon.Client;

public sealed class GuiDialogBeamTuning : GuiDialog
{
	private const string HotkeyCode = "seamarkstunepanel";

	/// <summary>
	/// Slider resolution: every knob range is split into 100 ticks.
	/// </summary>
	private const int Steps = 100;

	private const double RowH = 30.0;

	private const double LabelW = 118.0;

	private const double SliderW = 150.0;

	private const double ColW = 276.0;

	private const double ColGap = 30.0;

	private readonly string[] keys;

	public override string ToggleKeyCombinationCode => HotkeyCode;

	public GuiDialogBeamTuning(ICoreClientAPI capi)
		: base(capi)
	{
		// Knob keys are copied once here, and that copy fixes the rows shown for this dialog's
		// lifetime.
		keys = BeamTuning.KnobKeys.ToArray();
		capi.Input.RegisterHotKey(HotkeyCode, "Seamarks: beam tuning panel", GlKeys.B, HotkeyType.CharacterControls, false, true, false);
		capi.Input.SetHotKeyHandler(HotkeyCode, delegate
		{
			Toggle();
			return true;
		});
	}

	public override bool TryOpen()
	{
		Compose();
		return base.TryOpen();
	}

	private void Compose()
	{
		// Rows per column round up, so 7 keys put 4 in the left column and 3 in the right.
		int rowsPerColumn = (keys.Length + 1) / 2;
		double columnHeight = rowsPerColumn * RowH;
		ElementBounds bounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
		bounds.BothSizing = ElementSizing.FitToChildren;
		ElementBounds dialog = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.RightMiddle).WithFixedAlignmentOffset(-GuiStyle.DialogToScreenPadding, 0.0);
		GuiComposer guiComposer = capi.Gui.CreateCompo("seamarksbeamtuning", dialog).AddShadedDialogBG(bounds).AddDialogTitleBar("Seamarks Beam Tuning", OnTitleBarClose)
			.BeginChildElements(bounds);
		double top = 30.0;
		for (int i = 0; i < keys.Length; i++)
		{
			string key = keys[i];
			BeamTuning.TryGet(key, out var value, out var min, out var max);
			bool secondColumn = i >= rowsPerColumn;
			int row = ((i < rowsPerColumn) ? i : (i - rowsPerColumn));
			// The second column starts ColW + ColGap = 306 units right of the first.
			double x = (secondColumn ? 1 : 0) * (ColW + ColGap);
			double y = top + row * RowH;
			ElementBounds labelBounds = ElementBounds.Fixed(x, y + 3.0, LabelW, 22.0);
			ElementBounds sliderBounds = ElementStdBounds.Slider(x + LabelW + 8.0, y, SliderW);
			GuiElementSlider guiElementSlider = new GuiElementSlider(capi, MakeHandler(key, min, max), sliderBounds)
			{
				ShowTextWhenResting = true,
				OnSliderRestingText = ((int cur) => FloatFor(cur, min, max).ToString("0.###"))
			};
			guiComposer.AddStaticText(key, CairoFont.WhiteSmallText(), labelBounds).AddInteractiveElement(guiElementSlider, "slider-" + key);
			// The slider starts at the current value's tick, with a range of 0..Steps and a step
			// of 1.
			guiElementSlider.SetValues(ToTick(value, min, max), 0, Steps, 1);
		}
		double buttonsTop = top + columnHeight + 8.0;
		string lookButtonText = (BeamTuning.EditingFocused ? "Editing: WITH LENS" : "Editing: NO LENS");
		guiComposer.AddSmallButton(lookButtonText, OnToggleLook, ElementBounds.Fixed(0.0, buttonsTop, ColW, 24.0)).AddSmallButton("Reset", OnReset, ElementBounds.Fixed(0.0, buttonsTop + 30.0, 90.0, 24.0)).AddSmallButton("Dump to chat", OnDump, ElementBounds.Fixed(100.0, buttonsTop + 30.0, 130.0, 24.0))
			.EndChildElements();
		base.SingleComposer = guiComposer.Compose(readFromStoredValues: true);
	}

	private ActionConsumable<int> MakeHandler(string key, float min, float max)
	{
		return delegate(int tick)
		{
			// TrySet's result is discarded, and the handler still reports the change as handled.
			BeamTuning.TrySet(key, FloatFor(tick, min, max), out var _);
			return true;
		};
	}

	private static float FloatFor(int tick, float min, float max)
	{
		// Linear mapping: tick 25 on a 0..2 knob gives 0 + 0.25·2 = 0.5.
		return min + (float)tick / Steps * (max - min);
	}

	private static int ToTick(float value, float min, float max)
	{
		// An empty or inverted range maps to tick 0 instead of dividing by zero. Otherwise 0.5 on
		// 0..2 gives 25, and values outside the range clamp to 0 or 100.
		if (max <= min)
		{
			return 0;
		}
		return Math.Clamp((int)Math.Round((value - min) / (max - min) * Steps), 0, Steps);
	}

	private bool OnToggleLook()
	{
		BeamTuning.SetEditingFocused(!BeamTuning.EditingFocused);
		Compose();
		return true;
	}

	private bool OnReset()
	{
		BeamTuning.Reset();
		Compose();
		return true;
	}

	private bool OnDump()
	{
		capi.ShowChatMessage(BeamTuning.Dump());
		return true;
	}

	private void OnTitleBarClose()
	{
		TryClose();
	}
}
