/*
 * Declares an exception hierarchy in which no type adds fields, messages or constructors, so the
 * exception's type is the only information it carries. CustomException derives from
 * ApplicationException, CustomHandleException derives from CustomException, and every other type
 * derives from one of those two. A catch on CustomHandleException therefore takes only the subset
 * declared under it, while a catch on CustomException takes every type here. Only the two base
 * classes are public; the rest are internal by default.
 */
using System;

namespace RaltaRio.CustomExceptions
{
    /// <summary>
    /// Lots of custom exceptions is good, you see a lot more information.
    /// </summary>
    public class CustomException : ApplicationException
    {
    }

    /// <summary>
    /// Intermediate base: a catch on this type misses the types that derive from CustomException
    /// directly, such as NoLanguagesDefinedException or CharacterWidthTooLargeException.
    /// </summary>
    public class CustomHandleException : CustomException
    {
    }

    class LevelXMLModifiedException : CustomHandleException
    {
    }

    class NoLanguagesDefinedException : CustomException
    {
    }

    class NoProgramSettingsException : CustomException
    {
    }

    class ErrorParsingProgramSettingsException : CustomException
    {
    }

    class ErrorLoadingUserSettingsException : CustomException
    {
    }

    class ErrorParsingUserSettingsException : CustomException
    {
    }

    class UnableToFindMiscellaneousTranslationsException : CustomException
    {
    }

    class DuplicateStoryIDException : CustomException
    {
    }

    class DuplicateStoryNameException : CustomException
    {
    }

    class ErrorParsingStoriesException : CustomException
    {
    }

    class UnableToFindStoryException : CustomHandleException
    {
    }

    class ErrorLoadingStoryTranslationException : CustomHandleException
    {
    }

    class ErrorLoadingProgramTranslationException : CustomHandleException
    {
    }

    class ResourceConfigurationException : CustomException
    {
    }

    class ErrorRefreshingStoryInformationException : CustomException
    {
    }

    class LanguageNotFoundException : CustomHandleException
    {
    }

    class StoryNotFoundException : CustomHandleException
    {
    }

    class ErrorSavingUserSettingsException : CustomException
    {
    }

    class ResourceNotFoundException : CustomHandleException
    {
    }

    class ErrorLoadingStoryXML : CustomHandleException
    {
    }

    class ErrorAddingResourceLocationsException : CustomHandleException
    {
    }

    class ChapterNotFoundException : CustomHandleException
    {
    }

    class NoChapterSceneNodeException : CustomHandleException
    {
    }

    class NoChapterCameraTrackException : CustomHandleException
    {
    }

    class NoChapterObjectivesException : CustomHandleException
    {
    }

    class ErrorSettingUpSceneException : CustomHandleException
    {
    }

    class LandscapeNotSpecifiedException : CustomHandleException
    {
    }

    class IncorrectObjectSideException : CustomHandleException
    {
    }

    class CameraTrackNoZeroNodeException : CustomHandleException
    {
    }

    class CameraTrackNotLongEnoughException : CustomHandleException
    {
    }

    class ObjectiveResultAttributeIncorrectException : CustomHandleException
    {
    }

    class IncorrectPrecipitationTypeException : CustomHandleException
    {
    }

    class NoTreeDefinitionsException : CustomHandleException
    {
    }

    class NoTreeWeightsException : CustomHandleException
    {
    }

    class UnableToFindTreeDefinitionException : CustomHandleException
    {
    }

    /// <summary>
    /// GUISystem.CreateWrappedText throws this when a non-space character in the text has no
    /// matching glyph in the list read from the font definition file.
    /// </summary>
    class CharacterNotFoundException : CustomHandleException
    {
    }

    class ListItemNotFoundException : CustomHandleException
    {
    }

    class ValueOutOfRangeException : CustomHandleException
    {
    }

    class ToggleValuesTheSameException : CustomHandleException
    {
    }

    class OverlayAlreadyHasBaseItemException : CustomHandleException
    {
    }

    class ItemNotInSameGUISystemException : CustomHandleException
    {
    }

    class ItemAlreadyInAnOverlayException : CustomHandleException
    {
    }

    class UpperItemNotInOverlayException : CustomHandleException
    {
    }

    class UnableToGetSoundSourceException : CustomHandleException
    {
    }

    class UnableToFreeSoundSourceException : CustomHandleException
    {
    }

    /// <summary>
    /// GUISystem.CreateWrappedText throws this when one character's scaled width is at least the
    /// wrap width. It derives from CustomException directly, so a handler for CustomHandleException
    /// does not catch it.
    /// </summary>
    class CharacterWidthTooLargeException : CustomException
    {
    }

	/// <summary>
	/// The lower-case type names here and below are the declared names, and code that throws or
	/// catches these types must spell them exactly so.
	/// </summary>
	class distanceBetweenTreesNotLargerThanZeroException : CustomHandleException
	{
	}

	class soldierXLengthNotLargerThanZeroException : CustomHandleException
	{
	}

	class soldierZLengthNotLargerThanZeroException : CustomHandleException
	{
	}

	class NoKeyException : CustomHandleException
	{
	}
	
	class ErrorParsingKeyFileException : CustomHandleException
	{
	}

	class NameInKeyTooShortException : CustomHandleException
	{
	}

	class UnableToVerifyKeyException : CustomHandleException
	{
	}

	class ErrorSavingRegistrationKeyException : CustomHandleException
	{
	}

    /// <summary>
    /// These types lack the Exception suffix but still derive from CustomHandleException like the
    /// others.
    /// </summary>
    class UnableToFindRenderingSystem : CustomHandleException
    {
    }

    class UnableToFindVideoDeviceSettings : CustomHandleException
    {
    }

    class UnableToFindVideoModeSettings : CustomHandleException
    {
    }

    class UnableToFindAntialiasingSettings : CustomHandleException
    {
    }
}
