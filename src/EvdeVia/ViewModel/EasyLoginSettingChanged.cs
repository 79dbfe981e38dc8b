/*
 * Carries a setting's property name and new boolean value as a toolkit messenger message.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace EvdeVia.ViewModel;

public record EasyLoginSettingChanged(string propertyName, bool value);

public class EasyLoginSettingChangedMessage(EasyLoginSettingChanged setting) : ValueChangedMessage<EasyLoginSettingChanged>(setting);
