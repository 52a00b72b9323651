/*
 * Models a differential that splits one input shaft between two output shafts it owns. Gear
 * inertias and ratios live in arrays indexed by enum values. UpdateDataRec rebuilds them from the
 * shafts on each side and pushes an inertia and drive ratio to each anchor. Velocity passes run
 * both ways: UpdateInputVelocityRec updates the output branches first and then averages their
 * speeds onto the input. UpdateOutputVelocityRec does the reverse, copying the scaled input speed
 * to both outputs before those outputs pass it further down.
 */
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Vehicle
{
  public sealed class Differential : BaseMechanism
  {
    /// <summary>
    /// Each array has one slot per value of its enum; the getters and setters index them by casting
    /// the enum to byte.
    /// </summary>
    private float[]      _gearInertiaArray = new float[(int)DifferentialGear.Count];
    private float[]      _ratioArray = new float[(int)DifferentialRatio.Count];
    private float[]      _gearRatioArray = new float[(int)DifferentialGearRatio.Count];
    /// <summary>
    /// Holds the square of each entry in _gearRatioArray. SetGearRatio writes both arrays, which
    /// keeps them in step.
    /// </summary>
    private float[]      _sqrGearRatioArray = new float[(int)DifferentialGearRatio.Count];
    private ShaftAnchor  _inputShaftAnchor;
    private Shaft        _firstOutputShaft;
    private Shaft        _secondOutputShaft;

    internal Differential(Dynamics dynamics) : base(dynamics)
    {
      _inputShaftAnchor = new ShaftAnchor(this);
      _firstOutputShaft = new Shaft(this);
      _secondOutputShaft = new Shaft(this);

      // All three gear ratios start at 1, so their squares and the reciprocal output ratio also
      // start at 1. Each call also marks the settings outdated.
      SetGearRatio(DifferentialGearRatio.InputCarrier, 1f);
      SetGearRatio(DifferentialGearRatio.FirstOutputPlanet, 1f);
      SetGearRatio(DifferentialGearRatio.SecondOutputPlanet, 1f);
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsLocked
    {
      get { return _flags.GetBit((int)DifferentialFlag.Locked); }
      internal set
      {
        // The flag is written only when the value changes. It then forces a full rebuild in
        // UpdateDataRec.
        if (IsLocked != value)
        {
          _flags.SetBit((int)DifferentialFlag.Locked, value);
          HasSettingsOutdated = true;
          UpdateDataRec();
        }
      }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsLimited
    {
      get { return _flags.GetBit((int)DifferentialFlag.Limited); }
      // Unlike IsLocked, changing this neither marks the settings outdated nor refreshes derived
      // data.
      internal set { _flags.SetBit((int)DifferentialFlag.Limited, value); }
    }

    [ShowInDebug]
    [ShowSubObjects]
    public Shaft InputShaft
    {
      get { return _inputShaftAnchor.Shaft; }
      internal set { _inputShaftAnchor.Shaft = value; }
    }

    [ShowInDebug]
    [ShowSubObjects]
    public Shaft FirstOutputShaft
    {
      get { return _firstOutputShaft; }
    }

    [ShowInDebug]
    [ShowSubObjects]
    public Shaft SecondOutputShaft
    {
      get { return _secondOutputShaft; }
    }

    [HideInInspector]
    public ShaftAnchor InputShaftAnchor
    {
      get { return _inputShaftAnchor; }
    }

    [HideInInspector]
    public ShaftAnchor FirstOutputShaftAnchor
    {
      // The differential-side anchor of each output is that output shaft's InputShaftAnchor. The
      // Other* anchors below are the far ends of the connected shafts.
      get { return _firstOutputShaft.InputShaftAnchor; }
    }

    [HideInInspector]
    public ShaftAnchor SecondOutputShaftAnchor
    {
      get { return _secondOutputShaft.InputShaftAnchor; }
    }

    [HideInInspector]
    public ShaftAnchor OtherInputShaftAnchor
    {
      get { return InputShaft.InputShaftAnchor; }
    }

    [HideInInspector]
    public ShaftAnchor OtherFirstOutputShaftAnchor
    {
      get { return _firstOutputShaft.OutputShaftAnchor; }
    }

    [HideInInspector]
    public ShaftAnchor OtherSecondOutputShaftAnchor
    {
      get { return _secondOutputShaft.OutputShaftAnchor; }
    }

    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float InputInertia
    {
      // Adds the differential's own gear inertia to whatever the neighbouring anchor reports.
      get { return GetGearInertia(DifferentialGear.Input) + OtherInputShaftAnchor.Inertia; }
    }

    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float FirstOutputInertia
    {
      get { return GetGearInertia(DifferentialGear.FirstOutput) + OtherFirstOutputShaftAnchor.Inertia; }
    }

    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float SecondOutputInertia
    {
      get { return GetGearInertia(DifferentialGear.SecondOutput) + OtherSecondOutputShaftAnchor.Inertia; }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float InputOutputRatio
    {
      get { return GetRatio(DifferentialRatio.InputOutput); }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float OutputInputRatio
    {
      get { return GetRatio(DifferentialRatio.OutputInput); }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsFirstOutputVelocityControlled
    {
      get { return _firstOutputShaft.IsOutputVelocityControlled; }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsSecondOutputVelocityControlled
    {
      get { return _secondOutputShaft.IsOutputVelocityControlled; }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsOutputVelocityControlled
    {
      // True when at least one output branch reports velocity control. UpdateInputVelocity passes
      // this on to the input anchor.
      get { return IsFirstOutputVelocityControlled || IsSecondOutputVelocityControlled; }
    }

    internal override void SerializeDescriptionRec(SerializationWriter writer)
    {
      // Only the two owned output shafts are serialized. The input shaft is reached through its
      // anchor and is not written here.
      _firstOutputShaft.SerializeDescriptionRec(writer);
      _secondOutputShaft.SerializeDescriptionRec(writer);
    }

    internal override void DeserializeDescriptionRec(SerializationReader reader)
    {
      // The differential marks itself valid before it reads its children. IsValidRec still
      // requires both output shafts to be valid as well.
      IsValid = true;

      _firstOutputShaft.DeserializeDescriptionRec(reader);
      _secondOutputShaft.DeserializeDescriptionRec(reader);
    }

    internal override void DeserializeOutdatedDescriptionRec(SerializationReader reader)
    {
      IsValid = true;

      _firstOutputShaft.DeserializeOutdatedDescriptionRec(reader);
      _secondOutputShaft.DeserializeOutdatedDescriptionRec(reader);
    }

    internal override void PostDeserializeDescriptionRec()
    {
      _firstOutputShaft.PostDeserializeDescriptionRec();
      _secondOutputShaft.PostDeserializeDescriptionRec();
    }

    internal override void DestroyRec()
    {
      // The input anchor is only dropped, while both owned output shafts are destroyed
      // recursively.
      base.DestroyRec();

      _inputShaftAnchor = null;

      if (_firstOutputShaft != null)
      {
        _firstOutputShaft.DestroyRec();
        _firstOutputShaft = null;
      }

      if (_secondOutputShaft != null)
      {
        _secondOutputShaft.DestroyRec();
        _secondOutputShaft = null;
      }

      _gearInertiaArray = null;
      _ratioArray = null;
      _gearRatioArray = null;
      _sqrGearRatioArray = null;
    }

    internal override void Connect()
    {
    }

    internal override bool IsValidRec()
    {
      return IsValid && _firstOutputShaft.IsValidRec() && _secondOutputShaft.IsValidRec();
    }

    internal override void StartRec()
    {
      _firstOutputShaft.StartRec();
      _secondOutputShaft.StartRec();
    }

    internal override void UpdateDataRec()
    {
      ShaftAnchor otherInputShaftAnchor = OtherInputShaftAnchor;
      ShaftAnchor otherFirstOutputShaftAnchor = OtherFirstOutputShaftAnchor;
      ShaftAnchor otherSecondOutputShaftAnchor = OtherSecondOutputShaftAnchor;

      // Chooses one of four rebuild paths. If its own settings are outdated, all three anchors are
      // recomputed and every neighbour flag is cleared. Otherwise the first neighbour found with
      // updated settings has only its flag cleared, and the other two anchors are recomputed from
      // it. Only one neighbour is handled per call, in the order input, first output, second
      // output.
      if (HasSettingsOutdated)
      {
        HasSettingsOutdated = false;
        otherInputShaftAnchor.HasSettingsUpdated = false;
        otherFirstOutputShaftAnchor.HasSettingsUpdated = false;
        otherSecondOutputShaftAnchor.HasSettingsUpdated = false;

        UpdateGearInertias();
        UpdateInputRec();
        UpdateFirstOutputRec();
        UpdateSecondOutputRec();

        UpdateData();
      }
      else if (otherInputShaftAnchor.HasSettingsUpdated)
      {
        otherInputShaftAnchor.HasSettingsUpdated = false;

        UpdateGearInertias();
        UpdateFirstOutputRec();
        UpdateSecondOutputRec();

        UpdateData();
      }
      else if (otherFirstOutputShaftAnchor.HasSettingsUpdated)
      {
        otherFirstOutputShaftAnchor.HasSettingsUpdated = false;

        UpdateGearInertias();
        UpdateInputRec();
        UpdateSecondOutputRec();

        UpdateData();
      }
      else if (otherSecondOutputShaftAnchor.HasSettingsUpdated)
      {
        otherSecondOutputShaftAnchor.HasSettingsUpdated = false;

        UpdateGearInertias();
        UpdateInputRec();
        UpdateFirstOutputRec();

        UpdateData();
      }
    }

    internal override void UpdateRec(float deltaTime)
    {
      _firstOutputShaft.UpdateRec(deltaTime);
      _secondOutputShaft.UpdateRec(deltaTime);
    }

    internal override void PreSimulate(float deltaTime)
    {
    }

    internal override void Simulate(float deltaTime)
    {
    }

    internal override void PostSimulate(float deltaTime)
    {
    }

    internal override void PostDeserializeVariablesRec()
    {
    }

    private void UpdateInputRec()
    {
      // The input-to-output ratio equals the input-carrier gear ratio, and the reverse ratio is
      // its reciprocal. For example, a ratio of 4 gives 0.25.
      float inputOutputRatio = GetGearRatio(DifferentialGearRatio.InputCarrier);
      SetRatio(DifferentialRatio.InputOutput, inputOutputRatio);
      SetRatio(DifferentialRatio.OutputInput, 1f / inputOutputRatio);

      // Takes the combined carrier inertia, reflects it to the input by dividing by the squared
      // ratio, and subtracts the input neighbour's own inertia.
      float inertia = GetGearInertia(DifferentialGear.Carrier_) / GetSqrGearRatio(DifferentialGearRatio.InputCarrier);
      inertia -= OtherInputShaftAnchor.Inertia;

      float outputInputRatio = OutputInputRatio;
      SetRatio(DifferentialRatio.FirstOutputInput, outputInputRatio);
      SetRatio(DifferentialRatio.SecondOutputInput, outputInputRatio);

      // Scales the mean of the two output neighbours' ratios by the output-input ratio. Neighbour
      // ratios of 1 and 1 with a gear ratio of 4 give 0.5 × 0.25 × 2 = 0.25.
      float driveRatio = 0.5f * outputInputRatio * (OtherFirstOutputShaftAnchor.Ratio + OtherSecondOutputShaftAnchor.Ratio);

      _inputShaftAnchor.UpdateRec(inertia, driveRatio);
    }

    private void UpdateFirstOutputRec()
    {
      // Each output sees the carrier inertia with no ratio applied, minus its own neighbour's
      // inertia. The two outputs are tied 1:1 to each other.
      float inertia = GetGearInertia(DifferentialGear.Carrier_) - OtherFirstOutputShaftAnchor.Inertia;

      float inputOutputRatio = InputOutputRatio;
      SetRatio(DifferentialRatio.InputFirstOutput, inputOutputRatio);
      SetRatio(DifferentialRatio.SecondOutputFirstOutput, 1f);

      // The drive ratio is the input-output ratio times the input neighbour's ratio. For example,
      // 4 and 1 give 4.
      float driveRatio = inputOutputRatio * OtherInputShaftAnchor.Ratio;

      FirstOutputShaftAnchor.UpdateRec(inertia, driveRatio);
    }

    private void UpdateSecondOutputRec()
    {
      float inertia = GetGearInertia(DifferentialGear.Carrier_) - OtherSecondOutputShaftAnchor.Inertia;

      float inputOutputRatio = InputOutputRatio;
      SetRatio(DifferentialRatio.InputSecondOutput, inputOutputRatio);
      SetRatio(DifferentialRatio.FirstOutputSecondOutput, 1f);

      float driveRatio = inputOutputRatio * OtherInputShaftAnchor.Ratio;

      SecondOutputShaftAnchor.UpdateRec(inertia, driveRatio);
    }

    internal override void SetInputShaft(Shaft shaft)
    {
      _inputShaftAnchor.Shaft = shaft;
    }

    internal override float GetHubRadiusRec()
    {
      // Averages the two output hubs, so radii of 0.3 and 0.35 give 0.325.
      return 0.5f * (_firstOutputShaft.GetHubRadiusRec() + _secondOutputShaft.GetHubRadiusRec());
    }

    private float GetGearInertia(DifferentialGear gear)
    {
      return _gearInertiaArray[(byte)gear];
    }

    private void SetGearInertia(DifferentialGear gear, float inertia)
    {
      // Only the gear whose enum value is 0 is clamped to at least Mathf.Epsilon, and only writing
      // it marks the settings outdated. Every other gear stores the value as given.
      if ((byte)gear < 1)
      {
        _gearInertiaArray[(byte)gear] = Mathf.Max(Mathf.Epsilon, inertia);

        HasSettingsOutdated = true;
      }
      else
      {
        _gearInertiaArray[(byte)gear] = inertia;
      }

      // While the drive train reports valid, every write is followed by UpdateDataRec.
      if (IsDriveTrainValidRec())
      {
        UpdateDataRec();
      }
    }

    private void UpdateGearInertias()
    {
      SetGearInertia(DifferentialGear.Input_, InputInertia);
      SetGearInertia(DifferentialGear.FirstOutput_, FirstOutputInertia);
      SetGearInertia(DifferentialGear.SecondOutput_, SecondOutputInertia);

      // The carrier total is its own inertia, plus the input inertia times the squared
      // input-carrier ratio, plus both output inertias unscaled. For example, 0.1 + 4 × 0.05 +
      // (0.2 + 0.2) = 0.7.
      float carrierInertia = GetGearInertia(DifferentialGear.Carrier) + GetSqrGearRatio(DifferentialGearRatio.InputCarrier) * GetGearInertia(DifferentialGear.Input_) + (GetGearInertia(DifferentialGear.FirstOutput_) + GetGearInertia(DifferentialGear.SecondOutput_));
      SetGearInertia(DifferentialGear.Carrier_, carrierInertia);

      float planetInertia = GetGearInertia(DifferentialGear.Planet) + GetSqrGearRatio(DifferentialGearRatio.FirstOutputPlanet) * GetGearInertia(DifferentialGear.FirstOutput_) + GetSqrGearRatio(DifferentialGearRatio.SecondOutputPlanet) * GetGearInertia(DifferentialGear.SecondOutput_);
      SetGearInertia(DifferentialGear.Planet_, planetInertia);

      // This is a difference, not a sum. With equal planet ratios and equal output inertias it
      // comes out as 0.
      float outputInertia = GetGearRatio(DifferentialGearRatio.FirstOutputPlanet) * GetGearInertia(DifferentialGear.FirstOutput_) - GetGearRatio(DifferentialGearRatio.SecondOutputPlanet) * GetGearInertia(DifferentialGear.SecondOutput_);
      SetGearInertia(DifferentialGear.Output_, outputInertia);
    }

    internal float GetRatio(DifferentialRatio ratioId)
    {
      return _ratioArray[(byte)ratioId];
    }

    private void SetRatio(DifferentialRatio ratioId, float ratio)
    {
      _ratioArray[(byte)ratioId] = ratio;
    }

    internal float GetGearRatio(DifferentialGearRatio ratioId)
    {
      return _gearRatioArray[(byte)ratioId];
    }

    private float GetSqrGearRatio(DifferentialGearRatio ratioId)
    {
      return _sqrGearRatioArray[(byte)ratioId];
    }

    private void SetGearRatio(DifferentialGearRatio ratioId, float ratio)
    {
      // Negative ratios are raised to 0 before storage. A ratio of 3 stores 3 and 9, and a ratio
      // of -2 stores 0 and 0.
      ratio = Mathf.Max(0f, ratio);
      _gearRatioArray[(byte)ratioId] = ratio;
      _sqrGearRatioArray[(byte)ratioId] = ratio.Square();

      HasSettingsOutdated = true;
    }

    internal override void ClearVelocityRec()
    {
      _firstOutputShaft.ClearVelocityRec();
      _secondOutputShaft.ClearVelocityRec();
    }

    private void UpdateInputVelocity()
    {
      // Averages the two output speeds and scales the result by the input-output ratio. Outputs at
      // 10 and 20 with a ratio of 4 give 0.5 × 4 × 30 = 60.
      float velocity = 0.5f * InputOutputRatio * (FirstOutputShaftAnchor.Velocity + SecondOutputShaftAnchor.Velocity);
      _inputShaftAnchor.SetVelocity(velocity, IsOutputVelocityControlled);
    }

    internal override void UpdateInputVelocityRec()
    {
      // The output branches are updated first, so their anchor velocities are current before they
      // are averaged.
      _firstOutputShaft.UpdateInputVelocityRec();
      _secondOutputShaft.UpdateInputVelocityRec();

      UpdateInputVelocity();
    }

    private void UpdateOutputVelocity()
    {
      // Both outputs get the same speed, the input speed times the reciprocal ratio. An input of
      // 60 with a ratio of 0.25 gives 15 on each output.
      float velocity = OutputInputRatio * _inputShaftAnchor.Velocity;
      FirstOutputShaftAnchor.SetVelocity(velocity, false);
      SecondOutputShaftAnchor.SetVelocity(velocity, false);
    }

    internal override void UpdateOutputVelocityRec()
    {
      // The outputs are set from the input before the output shafts carry the speed further
      // downstream.
      UpdateOutputVelocity();

      _firstOutputShaft.UpdateOutputVelocityRec();
      _secondOutputShaft.UpdateOutputVelocityRec();
    }

    internal float GetMaxOutputVelocity()
    {
      float firstOutputVelocity = FirstOutputShaftAnchor.Velocity;
      float secondOutputVelocity = SecondOutputShaftAnchor.Velocity;

      // Speeds in opposite directions return 0. Unity's Mathf.Sign treats 0 as positive, so 0
      // paired with a positive speed counts as the same sign.
      if (Mathf.Sign(firstOutputVelocity) != Mathf.Sign(secondOutputVelocity))
      {
        return 0f;
      }

      // When both speeds are forward, the larger one is returned. When both are backward, the more
      // negative one is returned. For example, -3 and -5 give -5.
      if (firstOutputVelocity >= 0f)
      {
        return Mathf.Max(firstOutputVelocity, secondOutputVelocity);
      }

      return Mathf.Min(firstOutputVelocity, secondOutputVelocity);
    }

    internal override void PostSetMotionRec()
    {
      _firstOutputShaft.PostSetMotionRec();
      _secondOutputShaft.PostSetMotionRec();

      // After the children settle their motion, the input speed is recomputed from them.
      UpdateInputVelocity();
    }

    internal void UpdateData()
    {
    }
  }
}
