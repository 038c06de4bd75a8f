/*
 * One enum listing the five states a void card status can take.
 */
namespace JalmeTia.ViewModels.Returns;

public enum VoidCardStatus { Open, NoAnswer, Back, BackOnMachine, InCash }
