// Placeholder: the source of this shader stage is not part of the repository.
