/* Stand-in for the host's interop declarations (constants), written from the add-in's callers:
   only the enums and members the add-in names. Values agree with the numbers the add-in compares
   host results against; the others follow the host's public API documentation where known, and are
   otherwise just distinct. Some enums stand under two spellings because the add-in uses both. */
namespace SolidWorks.Interop.swconst
{
    public enum swAddControlOptions_e { swControlOptions_Visible = 1, swControlOptions_Enabled = 2 }
    public enum swControlOptions_e { swControlOptions_Visible = 1, swControlOptions_Enabled = 2 }

    public enum swAddGroupBoxOptions_e { swGroupBoxOptions_Visible = 4, swGroupBoxOptions_Expanded = 8 }
    public enum swGroupBoxOptions_e { swGroupBoxOptions_Visible = 4, swGroupBoxOptions_Expanded = 8 }

    public enum swPropertyManagerPageControlLeftAlign_e { swControlAlign_LeftEdge = 1, swControlAlign_Indent = 2 }
    public enum swControlAlign_e { swControlAlign_LeftEdge = 1, swControlAlign_Indent = 2 }

    public enum swPropertyManagerPageControlType_e
    {
        swControlType_Label = 1, swControlType_Checkbox = 2, swControlType_Button = 3, swControlType_Option = 4,
        swControlType_Textbox = 5, swControlType_Combobox = 7, swControlType_Numberbox = 8,
        swControlType_Selectionbox = 9, swControlType_CheckableBitmapButton = 12
    }

    public enum swPropertyManagerPageOptions_e
    {
        swPropertyManagerOptions_OkayButton = 1, swPropertyManagerOptions_CancelButton = 2,
        swPropertyManagerOptions_CanEscapeCancel = 128, swPropertyManagerOptions_PreviewButton = 256,
        swPropertyManagerOptions_SupportsChainSelection = 65536,
        /// <summary>
        /// These extra spellings share the values of the swPropertyManagerOptions_ members above.
        /// The host's enum names its members only with that prefix, so code using these spellings
        /// compiles only against this stub.
        /// </summary>
        swPropertyManagerPageOption_OkayButton = 1, swPropertyManagerPageOption_CancelButton = 2,
        swPropertyManagerPageOptions_OkayButton = 1, swPropertyManagerPageOptions_CancelButton = 2,
        swPropertyManagerPageOptions_PreviewButton = 256, swPropertyManagerPageOptions_UndoButton = 2048,
        swPropertyManagerPageOptions_RedoButton = 4096
    }

    public enum swPropertyManagerPageCloseReasons_e { swPropertyManagerPageClose_Okay = 1 }

    public enum swPropertyManagerPageStatus_e { swPropertyManagerPage_Okay = 0, swPropertyManagerPageStatus_Okay = 0 }

    public enum swPropertyManagerPageMessageExpanded { swMessageBoxCollapse = 0, swMessageBoxExpand = 1, swMessageBoxMaintainExpandState = 2 }

    public enum swPropMgrPageSelectionBoxStyle_e
    {
        swPropMgrPageSelectionBoxStyle_MultipleItemSelect = 4, swSelectionBoxStyle_MultipleItemSelect = 4
    }
    public enum swPropertyManagerPageSelectionBoxStyle_e { swPropertyManagerPageSelectionBoxStyle_MultipleItemSelect = 4 }

    public enum swNumberboxUnitType_e { swNumberBox_UnitlessInteger = 0, swNumberBox_UnitlessDouble = 1, swNumberBox_Length = 3, swNumberBox_Angle = 4 }
    public enum swNumberBoxUnitType_e { swNumberBox_UnitlessInteger = 0, swNumberBox_UnitlessDouble = 1, swNumberBox_Length = 3, swNumberBox_Angle = 4 }

    public enum swControlBitmapLabelType_e
    {
        swBitmapLabel_LinearDistance = 1, swBitmapLabel_AngularDistance = 2, swBitmapLabel_SelectFaceSurface = 4,
        swBitmapLabel_SelectFace = 6, swBitmapLabel_SelectEdge = 7, swBitmapLabel_SelectFaceEdge = 8,
        swBitmapLabel_Depth = 14, swBitmapLabel_SelectProfile = 15, swBitmapLabel_Thickness1 = 17, swBitmapLabel_Width = 20
    }

    public enum swMessageBoxBtn_e { swMbOk = 3, swMbYesNo = 5 }
    public enum swMessageBoxIcon_e { swMbWarning = 1, swMbInformation = 2, swMbQuestion = 3, swMbStop = 4 }
    public enum swMessageBoxResult_e { swMbHitYes = 6 }

    public enum swBodyType_e { swAllBodies = -1, swSolidBody = 0, swSheetBody = 1 }

    public enum swBodyOperationType_e { SWBODYINTERSECT = 15901, SWBODYCUT = 15902, SWBODYADD = 15903 }
    public enum swBodyOperation_e { SWBODYINTERSECT = 15901, SWBODYCUT = 15902, SWBODYADD = 15903 }

    /// <summary>Error codes of body operations; the add-in only prints them (and compares one with 1067).</summary>
    public enum swBodyOperationError_e { }

    public enum swBodyCheckStatus_e { swBodyCheckNoFaultFound = 0 }

    /// <summary>Fault codes of a body check; the add-in only prints them.</summary>
    public enum swFaultEntityErrorCode_e { }

    public enum swSelectType_e
    {
        swSelEDGES = 1, swSelFACES = 2, swSelVERTICES = 3, swSelDATUMPLANES = 4, swSelSKETCHES = 9,
        swSelSKETCHSEGS = 10, swSelSKETCHPOINTS = 11, swSelREFCURVES = 23, swSelEXTSKETCHSEGS = 24,
        swSelEXTSKETCHPOINTS = 25, swSelHELIX = 26, swSelSURFACEBODIES = 75, swSelSOLIDBODIES = 76, swSelPLANES = 1004
    }
    public enum swSelectionType_e { swSelFACES = 2, swSelSURFACEBODIES = 75, swSelSOLIDBODIES = 76 }

    public enum swSketchSegments_e { swSketchLINE = 0, swSketchARC = 1, swSketchELLIPSE = 2, swSketchSPLINE = 3, swSketchTEXT = 4 }

    public enum swConstraintType_e { swConstraintType_TANGENT = 6, swConstraintType_COINCIDENT = 9, swConstraintType_ATMIDDLE = 12 }

    public enum swConstrainedStatus_e { swOverConstrained = 4, swNoSolution = 5, swInvalidSolution = 6 }

    public enum swCurveTypes_e { INTERSECTION_TYPE = 3004, SPCURVE_TYPE = 3006 }

    public enum swTopoEntity_e { swTopoVertex = 1, swTopoEdge = 2, swTopoLoop = 3, swTopoFace = 4, swTopoShell = 5 }

    public enum swObjectEquality { swObjectSame = 1 }
    public enum swObjectEquality_e { swObjectSame = 1 }

    public enum swTempBodySelectOptions_e { swTempBodySelectOptionNone = 0 }

    public enum swDocumentTypes_e { swDocPART = 1 }

    public enum swThickenDirection_e { swThickenDirection_Side1 = 0, swThickenDirection_Side2 = 1, swThickenDirection_Both = 2 }

    public enum swCommandItemType_e { swMenuItem = 1, swToolbarItem = 2 }

    public enum swInConfigurationOpts_e { swAllConfiguration = 2, swAllConfigurations = 2 }

    public enum swLengthUnit_e { swMM = 0, swCM = 1, swMETER = 2, swINCHES = 3 }

    public enum swMoveRollbackDirection_e { swMoveRollbackDirectionToEnd = 0, swMoveRollbackDirectionBefore = 1 }

    public enum swMoveLocation_e { swMoveBefore = 1 }

    public enum swDisplayStateOpts_e { swThisDisplayState = 1 }

    public enum swParamType_e { swParamTypeString = 1 }

    public enum swMacroFeatureParamType_e { swMacroFeatureParamTypeInteger = 1 }

    public enum swSheetSewingOption_e { swSewToSolid = 1 }

    public enum swCreateBodiesFromSheetsOptions_e { swCreateBodiesFromSheetsOptions_none = 0 }

    public enum swDeleteSelectionOptions_e { swDelete_Children = 2 }

    public enum swRebuildOnActivation_e { swDontRebuildActiveDoc = 1 }

    public enum swTessellationMatchType_e { swTesselationDoNotMatch = 0 }
}
